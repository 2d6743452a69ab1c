using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Telvovio.General;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// What a connection is made from: the profile (a connection string without credentials,
    /// from GDatabaseProfiles.json beside the program), the login and the password.
    /// </summary>
    public class GDatabaseSetup
    {
        public string Profile { get; }
        public string Login { get; }
        public IPasswordSecret Password { get; }
        public string Faze { get; }
        public DatabaseType ActiveDatabase { get; } = DatabaseType.MariaDB;
        public string ConnectionString { get; }

        public GDatabaseSetup(string a_profile, string a_login, IPasswordSecret a_password, string a_faze = "")
        {
            Profile = a_profile;
            Login = a_login;
            Password = a_password;
            Faze = a_faze;
            string file = Path.Combine(AppContext.BaseDirectory, "GDatabaseProfiles.json");
            Dictionary<string, string> profiles = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
            if (!profiles.TryGetValue(a_profile ?? "", out string connection_string))
                throw new GException(21370086, 21300189, a_profile);
            ConnectionString = connection_string;
        }
    }
}
