namespace Instances
{
    internal partial class StrongNameValidator
    {
        /// <summary>
        /// For Mono and runtimes before 4: the same check as NativeVerifier.VerifyStrongName, the
        /// signature verified through StrongNameSignatureVerificationEx.
        /// </summary>
        static void ValidateLegacy(string publicKeyToken)
        {
            NativeVerifier.VerifyStrongName(publicKeyToken, VerifyViaLegacyApi);
        }

        static bool VerifyViaLegacyApi(string assemblyFileName)
        {
            bool wasVerified = false;
            return StrongNameSignatureVerificationEx(assemblyFileName, true, ref wasVerified) && wasVerified;
        }
    }
}
