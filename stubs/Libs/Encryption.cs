// Stand-in for the maker's encryption library: the adapter registers the service and calls none
// of its members.
namespace Braroro.Elvovia.Libs.Encryption
{
    public interface IAESEncryption
    {
    }

    public class AESEncryption : IAESEncryption
    {
    }
}
