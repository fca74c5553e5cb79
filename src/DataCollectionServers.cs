using System;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia
{
    public static class DataCollectionServers
    {
        public static string CurrentServer = "";
        public static List<string> AvailableServers = new List<string> { };
        public static DateTime? LastServerChangedTime;
        public static int ServerCheckIntervalMinutes = 60;


        /// <summary>
        /// Changes the current server to another from availables one
        /// </summary>
        public static void ChangeCurrentServer()
        {
            global::Logger.Log2("\n==========================Changing Server=========================\n", true);
            try
            {
                string serversJson = SettingsProvider.GetInstance().GetSetting(Constants.Settings.DatacollectionServers);

                if (!string.IsNullOrEmpty(serversJson))
                {
                    global::Logger.Log2("serversJson:" + serversJson, true);

                    //Here we are initially populated with default Appserver from App.config and 
                    //remaining one from Farm DataBase
                    AvailableServers.Clear();

                    AvailableServers.Add(SettingsProvider.GetInstance().GetSetting(Constants.Settings.Appserver_URL));
                    // Split keeps empty pieces from stray commas; the loop skips them.
                    AvailableServers.AddRange(serversJson.Split(',').ToList());

                    // On the first call nothing is selected yet, so the default server counts as
                    // current.
                    CurrentServer = string.IsNullOrEmpty(CurrentServer) ? SettingsProvider.GetInstance().GetSetting(Constants.Settings.Appserver_URL) : CurrentServer;

                    global::Logger.Log2("\nAvailableServers:" + string.Join(",", AvailableServers) + "\n", false);
                    // CurrentServer holds the completed URL, so entries are completed before they
                    // are compared with it.
                    int currentServerIndex = AvailableServers.FindIndex((a) => !string.IsNullOrEmpty(a) && AddAppServerURLs(a) == CurrentServer);
                    // An index of -1 (current server not in the list) or the last index wraps the
                    // search back to the start, so the default server at position 0 comes next.
                    if (currentServerIndex == -1 || currentServerIndex == AvailableServers.Count - 1)
                    {
                        currentServerIndex = 0;
                    }
                    global::Logger.Log2("\nCurrentserverindex:" + AvailableServers.ElementAt(currentServerIndex) + "\n", false);

                    // The scan starts at the current index and skips entries whose completed URL
                    // equals CurrentServer, so with [A,B,C] and current B the result is C; with
                    // current C it wraps to A. If no other non-empty entry exists, CurrentServer
                    // stays unchanged.
                    for (int i = currentServerIndex; i < AvailableServers.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(AvailableServers[i]) && !CurrentServer.Equals(AddAppServerURLs(AvailableServers[i])))
                        {
                            CurrentServer = AvailableServers[i];
                            CurrentServer = AddAppServerURLs(CurrentServer);
                            // Set only when a switch actually happened.
                            LastServerChangedTime = DateTime.Now;
                            break;
                        }
                    }

                    global::Logger.Log2("Current DataCollection Service Url:" + CurrentServer, false);
                }
                else
                {
                    global::Logger.Log2("Server look up value cant be empty ,using default DataCollection Server "
                        , false);
                }
            }
            catch (Exception ex)
            {
                global::Logger.Log2("ChangeCurrentServer :Exception", false);
                global::Logger.Log2("ChangeCurrentServer Message:" + ex.Message, false);
                global::Logger.Log2("ChangeCurrentServer StackTrace:" + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// In order to re-use this service for different application we provided an interface to 
        /// specify at runtime which url to access. so this method tries to append the url we get from 
        /// application server db with site name in our machine and returns the full url. 
        /// </summary>
        /// <param name="input">Url we got from DB</param>
        /// <returns>Final URL to access the service. </returns>
        private static string AddAppServerURLs(string input)
        {
            string url = input.Trim();
            try
            {
                string[] localProdurl = SettingsProvider.GetInstance().GetSetting(Constants.Settings.Appserver_URL).Split('/');

                ///Simplest way to check if the given URL is complete with the all application specific path
                if (!url.StartsWith(Constants.URLVALUES.HTTP))
                {
                    url = localProdurl[0] + Constants.Symbols.URL_DELIMITER + Constants.Symbols.URL_DELIMITER + url;
                }

                // Appends the default server's two path segments only when the first one is not
                // already present.
                if (!url.Contains(Constants.Symbols.URL_DELIMITER + localProdurl[3]))
                {
                    url = url + Constants.Symbols.URL_DELIMITER + localProdurl[3] + Constants.Symbols.URL_DELIMITER + localProdurl[4];
                }
            }
            catch (Exception ex)
            {
                url = SettingsProvider.GetInstance().GetSetting(Constants.Settings.Appserver_URL);
                global::Logger.Log2("ChangeCurrentServer :Exception", false);
                global::Logger.Log2("ChangeCurrentServer Message:" + ex.Message, false);
                global::Logger.Log2("ChangeCurrentServer StackTrace:" + ex.StackTrace, false);
            }

            return url;
        }
    }
}
