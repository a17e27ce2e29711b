/*
 * Holds a certificate's name and fingerprint and the user's trust decision, and copies all three
 * into two contract types: one for the legacy login flow and one for the outgoing Empower channel.
 * An answer first stores the reply's TrustCertificate and then submits with the reply's links, so
 * contracts built afterwards carry the user's decision.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Login step that shows the controller's unknown certificate and asks whether to trust it.
    /// </summary>
    public class TrustCertificateAction : LoginAction<LiveTrustCertificateContract>
    {
        public string CertificateName { get; set; }

        public string CertificateFingerprint { get; set; }

        public bool TrustCertificate { get; set; }

        /// <summary>
        /// Built from the current properties; until a value is set or an answer arrives,
        /// TrustCertificate is false.
        /// </summary>
        public TrustCertificateContract CreateEmpowerContract()
        {
            return new TrustCertificateContract
            {
                CertificateFingerprint = CertificateFingerprint,
                CertificateName = CertificateName,
                TrustCertificate = TrustCertificate
            };
        }

        protected override void SubmitResponse(LiveTrustCertificateContract contract)
        {
            Log.Trace("[FeedTask: trustCertificateAction]");
            // Stored before submitting, so the decision is in place before the step moves on.
            TrustCertificate = contract.TrustCertificate;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        protected override LiveTrustCertificateContract CreateLoginContract()
        {
            Log.Debug("[Contract: trustCertificateAction]");
            return new LiveTrustCertificateContract
            {
                CertificateFingerprint = CertificateFingerprint,
                CertificateName = CertificateName,
                TrustCertificate = TrustCertificate
            };
        }
    }
}
