/*
 * Serves one session. It looks up the session's server and user through APIHelper, then writes
 * each standard-input line to a LogHelper file and to the API's session log. For each line it
 * prints the id that the API returns.
 */
using System;

namespace TDSProxy
{
    class Program
    {
        /// <summary>
        /// Serves one proxied session: TDSProxy sessionId logFile, its commands one a line on standard input
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than two arguments, Main prints usage and returns 1 before any API call.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TDSProxy <sessionId> <logFile>");
                return 1;
            }

            string sessionID = args[0];
            ServiceParams sp = APIHelper.getServiceDetailsFromSessionID(sessionID);
            Console.WriteLine("instance: {0}, user: {1}", sp.Service_Server_Name, sp.Service_Username);

            LogHelper log = new LogHelper(args[1], sp.Service_Server_Name);
            APIHelper api = new APIHelper();
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                log.logger.Info(command);
                Console.WriteLine("logged {0}: {1}", api.setSessionLog(sessionID, command), command);
            }
            // The log is closed only once input ends.
            log.Close();

            return 0;
        }
    }
}
