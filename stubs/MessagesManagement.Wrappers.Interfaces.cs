// Stand-in for the messages library's output interface: each captured message line is handed to
// every wrapper.
namespace MessagesManagement.Wrappers.Interfaces
{
    public interface IWrapper
    {
        void Write(string line);
    }
}
