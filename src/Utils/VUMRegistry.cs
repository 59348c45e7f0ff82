/*
 * Holds the connection details that RegisterVC compares against, and the registry locations and
 * value names where the settings are stored. VCConnectionSpec is a plain property bag for user,
 * password, server, port and product; RegisterVC checks only Server and Port. VUMRegistry holds
 * only constants: key paths in a native and a Wow6432Node form, plus value names passed to
 * Util.GetVUMInstallInfo.
 */
using System;

namespace ZenreNex.Utils
{
    /// <summary>
    /// Fields stay null, and the port stays 0, until set.
    /// </summary>
    public class VCConnectionSpec
    {
        private string _userName;
        private string _product;
        private string _password;
        private string _server;
        private int _port;

        public VCConnectionSpec() { }
        public String UserName 
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public String Password
        {
            get { return _password; }
            set { _password = value; }
        }
        public String Server
        {
            get { return _server; }
            set { _server = value; }
        }
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        public String Product
        {
            get { return _product; }
            set { _product = value; }
        }
    }

    public class VUMRegistry
    {
        /// <summary>
        /// Name of the environment variable Windows defines for 32-bit processes running under
        /// WOW64 on 64-bit systems.
        /// </summary>
        private const string WOW6432 = "PROCESSOR_ARCHITEW6432";
        /// <summary>
        /// Wow6432Node is where the 32-bit registry view is kept on 64-bit Windows.
        /// </summary>
        public const string REG_WOW6432VUM = @"SOFTWARE\Wow6432Node\EvteTo, Inc.\EvteTo Update Manager";
        public const string REG_VUM = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager";
        public const string REG_WOW6432VUM_DB = @"SOFTWARE\Wow6432Node\EvteTo, Inc.\EvteTo Update Manager\DB";
        public const string REG_VUM_DB = @"SOFTWARE\EvteTo, Inc.\EvteTo Update Manager\DB";
        
        /// <summary>
        /// Matched with Contains against the ProductName value to decide whether the restart prompt
        /// is shown.
        /// </summary>
        public const string UMDS_PRODUCT_NAME = "Download Service";
        public const string REG_VUM_INSTALLPATH = "InstallPath";
        public const string REG_PRODUCT_NAME = "ProductName";
        public const string REG_PROXY_SERVER = "ProxyServer";
        public const string REG_PROXY_PORT = "ProxyPort";
        public const string REG_PROXY_USER = "ProxyUserName";
        public const string REG_USE_PROXY = "UseProxy";
        
        public const string REG_VUMSERVER = "VUMServer";
        public const string REG_VCSERVER = "VCServer";
        public const string REG_VCSERVER_PORT = "VCServerPort";
        public const string REG_VCUSER = "VCUserName";
        
        /// <summary>
        /// Numeric value names under the DB keys; RegisterVC does not read them.
        /// </summary>
        public const string REG_VUM_DB_DSN = "1";
        public const string REG_VUM_DB_USER = "2";
        public const string REG_VUM_DB_TYPE = "4";
    }
}
