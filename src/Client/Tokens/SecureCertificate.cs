/*
 * Certificate reference whose signing and DER export go through an injected
 * ISignableSecureCertificate; only Name, Id and the PIN flag take part in serialization.
 */
using System;
using System.Text;

namespace Shared.Client.Tokens
{
	[Serializable]
	public class SecureCertificate
	{
		[NonSerialized]
		private readonly ISignableSecureCertificate _signableSecureCertificate;

		private bool _requiresPin;

		public string Name { get; set; }
		public string Id { get; set; }

		public bool RequiresPin
		{
			get { return _requiresPin; }
			set { _requiresPin = value; }
		}

		public SecureCertificate() { }

		public SecureCertificate(ISignableSecureCertificate signableSecureCertificate)
		{
			_signableSecureCertificate = signableSecureCertificate;
		}

		/// <summary>
		/// Needs an instance built with the signer constructor, because the signer field is unset
		/// otherwise; the signer also rewrites RequiresPin through the out argument.
		/// </summary>
		public byte[] SignData(byte[] data)
		{
			return _signableSecureCertificate.SignSecureCertificateData(this, data, out _requiresPin);
		}

		public byte[] FetchDer()
		{
			return _signableSecureCertificate.FetchSecureCertificateDer(this);
		}

		public static byte[] GetUtcTime()
		{
			// The round-trip "o" format keeps the UTC marker and the fractional seconds.
			var utcTime = DateTime.UtcNow;
			return Encoding.UTF8.GetBytes(utcTime.ToString("o"));
		}

		public override string ToString()
		{
			return "Name: " + Name + ", Id: " + Id;
		}
	}
}
