namespace SelbeRia
{
    public static class Constants
    {
        /// <summary>
        /// Names of settings in Defaults.dat.
        /// </summary>
        public static class Settings
        {
            public const string DatacollectionServers = "DatacollectionServers";
            public const string Appserver_URL = "Appserver_URL";
        }

        public static class URLVALUES
        {
            public const string HTTP = "http";
        }

        public static class Symbols
        {
            public const string URL_DELIMITER = "/";
        }
    }
}
