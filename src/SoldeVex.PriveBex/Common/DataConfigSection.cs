/*
 * Gives typed access to the five attributes of the SolreraDataAccess config section.
 * DatabaseFactory and QueryFactory read it to choose the database kind and build the connection.
 */
using System.Configuration;

namespace SoldeVex.PriveBex.Common
{
    /// <summary>The SolreraDataAccess section of the program's config file: where the platform's database is.</summary>
    public class DataConfigSection : ConfigurationSection
    {
        /// <summary>
        /// IsRequired makes the configuration system reject the section when this attribute is
        /// missing; its text must be a DatabaseType member name.
        /// </summary>
        [ConfigurationProperty("DatabaseType", IsRequired = true)]
        public DatabaseType DatabaseType
        {
            get { return (DatabaseType)this["DatabaseType"]; }
        }

        [ConfigurationProperty("Server", IsRequired = true)]
        public string Server
        {
            get { return (string)this["Server"]; }
        }

        [ConfigurationProperty("Database", IsRequired = true)]
        public string Database
        {
            get { return (string)this["Database"]; }
        }

        [ConfigurationProperty("User", IsRequired = true)]
        public string User
        {
            get { return (string)this["User"]; }
        }

        [ConfigurationProperty("Password", IsRequired = true)]
        public string Password
        {
            get { return (string)this["Password"]; }
        }
    }
}
