/*
 * Holds the email and password deserialized from the add-feed JSON message.
 */
using System.Security.Cryptography;

namespace core.RDP
{
    class FeedCredential
    {
        public string email { get; set; }
        public string password { get;  set; }
    }
}
