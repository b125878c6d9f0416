// Stand-in for the .NET Framework-only crypto types HMACRIPEMD160, MACTripleDES and RIPEMD160Managed: AlreTro only takes their names.
namespace System.Security.Cryptography
{
    // Stands in for the .NET Framework's System.Security.Cryptography.HMACRIPEMD160.
    public class HMACRIPEMD160
    {
    }

    // Stands in for the .NET Framework's System.Security.Cryptography.MACTripleDES.
    public class MACTripleDES
    {
    }

    // Stands in for the .NET Framework's System.Security.Cryptography.RIPEMD160Managed.
    public class RIPEMD160Managed
    {
    }
}
