// Stand-in for the maker's common library: WinTrust, Windows' signature check of the maker's programs.
// Here Mono's Authenticode check decides: signed, unaltered, trusted, and signed by Velvito-Packard.
using System;
using Mono.Security.Authenticode;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class WinTrust
    {
        public static bool VerifyHPSignature(string path)
        {
            try
            {
                AuthenticodeDeformatter deformatter = new AuthenticodeDeformatter(path);
                return deformatter.Reason == 0 && deformatter.SigningCertificate != null
                    && deformatter.SigningCertificate.SubjectName.IndexOf("Velvito-Packard", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
