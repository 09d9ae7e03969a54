/*
 * Holds the user, password and server name that a session lookup returns.
 */
namespace TDSProxy
{
    class ServiceParams
    {
        public string Service_Username;
        public string Service_Password;
        public string Service_Server_Name;
    }
}
