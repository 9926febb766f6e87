/*
 * Reads a custom configuration section that holds a required DataSources list. Its DataSource
 * entries are keyed by Name and carry a catalog name plus optional user, connect-timeout and
 * pool-size sub-elements. The section exposes the collection, the collection creates entries and
 * looks them up by name, and each element maps its attributes to typed read-only properties.
 */
using System;
using System.Configuration;

namespace DBConnection
{
    public class DBConnectionHandler : ConfigurationSection
    {
        [ConfigurationProperty("DataSources", IsRequired = true)]
        public DataSourceElementCollection DataSourceCollection
        {
            get
            {
                // The as cast yields null rather than throwing if the stored value has another
                // type.
                return this["DataSources"] as DataSourceElementCollection;
            }
        }
    }

    public class DataSourceElementCollection : ConfigurationElementCollection
    {
        public DataSourceElementCollection()
        {
            // Child entries must be written as DataSource elements inside the DataSources element.
            this.AddElementName = "DataSource";
        }

        public DataSourceElement Get(int index)
        {
            // Looks an entry up by its position in file order.
            return (DataSourceElement)BaseGet(index);
        }

        public DataSourceElement Get(string name)
        {
            // Returns null when no entry has that Name; Contains uses the same lookup.
            return BaseGet(name) as DataSourceElement;
        }

        public bool Contains(string name)
        {
            return BaseGet(name) != null;
        }   

        protected override ConfigurationElement CreateNewElement()
        {
            return new DataSourceElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            DataSourceElement emt = element as DataSourceElement;
            // Name is the key that Get(string) and Contains look up.
            return emt.Name;
        }
    }

    public class DataSourceElement : ConfigurationElement
    {
        /// <summary>
        /// Loading the section fails when a required attribute is absent.
        /// </summary>
        [ConfigurationProperty("Name", IsRequired=true)]
        public string Name
        {
            get
            {
                return (string)base["Name"];
            }
        }

        [ConfigurationProperty("InitialCatalog", IsRequired=true)]
        public string InitialCatalog
        {
            get
            {
                return (string)base["InitialCatalog"];
            }
        }

        /// <summary>
        /// User, TimeOut and Pool are optional; ConfigurationElement returns an empty instance for
        /// a missing sub-element, so these getters do not return null when it is absent.
        /// </summary>
        [ConfigurationProperty("User", IsRequired = false)]
        public UserElement User
        {
            get
            {
                return (UserElement)base["User"];
            }
        }

        [ConfigurationProperty("TimeOut", IsRequired=false)]
        public TimeOutElement TimeOut
        {
            get
            {
                return (TimeOutElement)base["TimeOut"];
            }
        }

        [ConfigurationProperty("Pool", IsRequired=false)]
        public PoolElement Pool
        {
            get
            {
                return (PoolElement)base["Pool"];
            }
        }


    }

    public class UserElement : ConfigurationElement
    {
        /// <summary>
        /// ID and Password become required as soon as a User element is present.
        /// </summary>
        [ConfigurationProperty("ID", IsRequired = true)]
        public string ID
        {
            get
            {
                return (string)base["ID"];
            }
        }

        [ConfigurationProperty("Password", IsRequired = true)]
        public string Password
        {
            get
            {
                return (string)base["Password"];
            }
        }
    }

    public class TimeOutElement : ConfigurationElement
    {
        [ConfigurationProperty("Connect", DefaultValue=30, IsRequired=true)]
        public int Connect
        {
            get
            {
                return (int)base["Connect"];
            }
        }
    }

    public class PoolElement : ConfigurationElement
    {
        /// <summary>
        /// Both pool bounds are read as integers and are required whenever a Pool element is
        /// present.
        /// </summary>
        [ConfigurationProperty("MaxPoolSize", IsRequired=true)]
        public int MaxPoolSize
        {
            get
            {
                return (int)base["MaxPoolSize"];
            }
        }

        [ConfigurationProperty("MinPoolSize", IsRequired = true)]
        public int MinPoolSize
        {
            get
            {
                return (int)base["MinPoolSize"];
            }
        }
    }
}
