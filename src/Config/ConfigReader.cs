/*
 * Reads the WebPush configuration section once, on first use, and from its dataType setting
 * creates one shared store object that implements IWebPushData. Both properties use double-checked
 * locking, each with its own lock object. Data reads Config first, so the section is always loaded
 * before the store is created. Later reads return the cached instances without taking a lock.
 */
using System;
using System.Security.Cryptography;
using System.Configuration;
using System.Web.Configuration;

namespace ZendeRio.MQ.Config
{
    public static class ConfigReader
    {
        static WebPushSection _config = null;
        static object _configLock = new object();
        /// <summary>
        /// Set after the first load attempt even if the section came back null, so the section is
        /// never read a second time.
        /// </summary>
        static bool _configLoaded = false;

        static IWebPushData _dataType;
        static object _dataLock = new object();

        public static WebPushSection Config
        {
            get
            {
                if (!_configLoaded)
                {
                    lock (_configLock)
                    {
                        // Checked again under the lock because another thread may have loaded the
                        // section while this one was waiting.
                        if (_config == null) //make sure
                        {
                            //by default, read from <modules>
                            //if path present, then read external configSource file
                            string configPath = null;

                            if (configPath == null) //get from app.config or web.config
                            {
                                // Reads the "WebPush" section from the running application's
                                // app.config or web.config.
                                _config = (WebPushSection)ConfigurationManager.GetSection(WebPushSection.Name);
                            }
                            else //read from configSource
                            {
                                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                                map.ExeConfigFilename = configPath;
                                _config = (WebPushSection)ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).GetSection(WebPushSection.Name);
                            }
                            _configLoaded = true;
                        }
                    }
                }
                return _config;
            }
        }

        public static IWebPushData Data
        {
            get
            {
                // When no WebPush section or no dataType is configured, no store is created and the
                // getter returns whatever was assigned, which may be null.
                if (_dataType == null && Config != null && Config.DataType != null)
                {
                    lock (_dataLock)
                    {
                        if (_dataType == null)
                        {
                            // Passing true makes an unresolvable type name throw instead of
                            // returning null. Types outside the calling assembly and mscorlib need
                            // an assembly-qualified name.
                            Type type = Type.GetType(Config.DataType, true);
                            if (type.GetInterface(typeof(IWebPushData).FullName) == null)
                                throw new ArgumentException(String.Format("dataType {0} must resolve {1} interface", Config.DataType, typeof(IWebPushData).FullName));
                            // The type needs a public parameterless constructor, and this one
                            // instance is shared by every caller.
                            _dataType = (IWebPushData)Activator.CreateInstance(type);
                        }
                    }
                }
                return _dataType;
            }
            set
            {
                // Assignment skips both the lock and the configuration. Setting a store before the
                // first read means the configured type is never loaded.
                _dataType = value;
            }
        }
    }
}
