/*
 * Lets the login pick one certificate from Certificates. The UI is sent the certificate names and
 * the index of the current choice. It replies with an index, which is mapped back to a certificate
 * before submitting with the reply's controller and provider links. In service mode the
 * certificate is chosen by the configured name, and SetCertificateThumbprint chooses by Id; each
 * path leaves SelectedCertificate null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction<LiveCertificateContract>
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }

        private SecureCertificate FindCertificateUsingIndex(int index)
        {
            // An index at or past the end yields no selection; with three certificates, index 3
            // gives null and index 1 gives the second.
            if (Certificates == null || Certificates.Count <= index)
            {
                return null;
            }
            return Certificates[index];
        }

        protected override void SubmitResponse(LiveCertificateContract contract)
        {
            Log.Trace("[FeedTask: certificateLoginAction]");
            SelectedCertificate = FindCertificateUsingIndex(contract.SelectedCertificateIndex);
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider, false);
        }

        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            SelectedCertificate =
                Certificates?.Find(cert => cert.Name == configurationManager.ServiceAuthenticationCertificateName);
            Submit();
        }

        protected override LiveCertificateContract CreateLoginContract()
        {
            Log.Debug("[Contract: certificateLoginAction]");
            // Reports index 0 both for the first certificate and for no match, so the UI shows the
            // first entry as selected when the selection is missing.
            var currentSelectedIndex = FindIndex(Certificates, SelectedCertificate);
            var certificateNames = Certificates?.Select(certificate => certificate.Name);
            var contract = new LiveCertificateContract
            {
                SelectedCertificateIndex = currentSelectedIndex,
                Certificates = certificateNames?.ToArray() ?? new[] { "" }
            };

            return contract;
        }

        private static int FindIndex(List<SecureCertificate> list, SecureCertificate item)
        {
            var index = list?.FindIndex(certificate => certificate.Id == item?.Id) ?? 0;
            // FindIndex returns -1 when no Id matches, and a null list gives 0 through the ??
            // fallback; both end as 0.
            return (index == -1) ? 0 : index;
        }
    }
}
