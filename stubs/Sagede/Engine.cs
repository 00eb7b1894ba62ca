// Stand-in for the ERP host's API: the client (Mandant), its user and security, the address
// manager and the business periods. Security and addresses read and write tables of
// stubs/db/schema.sql on the client's one connection.
using System;
using System.Collections.Generic;
using System.Linq;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Security;

namespace Sagede.OfficeLine.Engine
{
    /// <summary>The client a service works in; the host opens it with a user.</summary>
    public sealed class Mandant : IDisposable
    {
        public Mandant(string connectionString, short id, string user)
        {
            Id = id;
            Benutzer = new Benutzerkonto { Name = user };
            MainDevice = new GenericDevice(connectionString);
            Security = new OLSecurity(this);
            AdressManager = new AdressManager(this);
            PeriodenManager = new PeriodenManager();
        }
        public short Id { get; }
        public Benutzerkonto Benutzer { get; }
        public OLSecurity Security { get; }
        public GenericDevice MainDevice { get; }
        public AdressManager AdressManager { get; }
        public PeriodenManager PeriodenManager { get; }
        internal GenericConnection Connection => MainDevice.GenericConnection;
        public void Dispose() { MainDevice.GenericConnection.Dispose(); }
    }

    public sealed class Benutzerkonto { public string Name { get; internal set; } }

    /// <summary>Business periods: the business year is the calendar year, a period is yyyymm.</summary>
    public sealed class PeriodenManager { public Perioden Perioden { get; } = new Perioden(); }
    public sealed class Perioden { public int? Date2Periode(DateTime date) => date.Year * 100 + date.Month; }

    public enum AdressePropEnum { adpMC, adpN1, adpN2, adpStrasse, adpLK, adpPLZ, adpOrt }
    public enum AdresseDeleteResult { adrNotFound, adrDestroyByAllLinks }

    /// <summary>Addresses in KHKAdressen, links in KHKAdressenverweise.</summary>
    public sealed class AdressManager
    {
        readonly Mandant mandant;
        internal AdressManager(Mandant mandant) { this.mandant = mandant; }

        /// <summary>Handle 0 gives a new empty address; otherwise the stored one (of that category, if given).</summary>
        public Adresse CreateAdresse(int handle, short kategorie = -1)
        {
            var address = new Adresse(mandant);
            if (handle > 0) address.Load(handle, kategorie);
            return address;
        }

        public AdresseDeleteResult DeleteAdresse(int handle) => mandant.Connection.Run(() => {
            mandant.Connection.Execute("DELETE FROM KHKAdressenverweise WHERE Mandant=@p0 AND Adresse=@p1", mandant.Id, handle);
            return mandant.Connection.Execute("DELETE FROM KHKAdressen WHERE Mandant=@p0 AND Adresse=@p1", mandant.Id, handle) > 0
                ? AdresseDeleteResult.adrDestroyByAllLinks : AdresseDeleteResult.adrNotFound;
        });
    }

    public sealed class Adresse
    {
        static readonly Dictionary<AdressePropEnum, string> Columns = new Dictionary<AdressePropEnum, string> {
            [AdressePropEnum.adpMC] = "Matchcode", [AdressePropEnum.adpN1] = "Name1", [AdressePropEnum.adpN2] = "Name2",
            [AdressePropEnum.adpStrasse] = "LieferStrasse", [AdressePropEnum.adpLK] = "LieferLand",
            [AdressePropEnum.adpPLZ] = "LieferPLZ", [AdressePropEnum.adpOrt] = "LieferOrt" };
        readonly Mandant mandant;
        readonly Dictionary<AdressePropEnum, string> values = new Dictionary<AdressePropEnum, string>();
        bool isNew;
        short category;

        internal Adresse(Mandant mandant) { this.mandant = mandant; }
        public int Handle { get; private set; }
        public bool IsValid { get; private set; }

        internal void Load(int handle, short kategorie)
        {
            using (var reader = mandant.Connection.Sql("SELECT * FROM KHKAdressen WHERE Mandant=@p0 AND Adresse=@p1 AND (@p2 < 0 OR Kategorie=@p2)", mandant.Id, handle, kategorie).ExecuteReader())
            {
                if (!reader.Read()) return;
                foreach (var column in Columns) values[column.Key] = reader[column.Value] as string;
                category = Convert.ToInt16(reader["Kategorie"]);
            }
            Handle = handle;
            IsValid = true;
        }

        public void AddNew(short kategorie) { isNew = true; IsValid = true; category = kategorie; Handle = 0; values.Clear(); }
        public void SetProperty(AdressePropEnum field, string value) { values[field] = value; }
        public string GetProperty(AdressePropEnum field, string fallback) { string value; return values.TryGetValue(field, out value) && value != null ? value : fallback; }

        public bool Update()
        {
            if (!IsValid) return false;
            return mandant.Connection.Run(() => {
                if (isNew)
                {
                    Handle = Convert.ToInt32(mandant.Connection.Scalar("SELECT COALESCE(MAX(Adresse),0)+1 FROM KHKAdressen WHERE Mandant=@p0", mandant.Id));
                    mandant.Connection.Execute("INSERT INTO KHKAdressen (Mandant, Adresse, Kategorie) VALUES (@p0, @p1, @p2)", mandant.Id, Handle, category);
                    isNew = false;
                }
                foreach (var value in values)
                    mandant.Connection.Execute("UPDATE KHKAdressen SET " + Columns[value.Key] + "=@p2 WHERE Mandant=@p0 AND Adresse=@p1", mandant.Id, Handle, value.Value);
                return true;
            });
        }

        public bool UpdateLink(short kategorie, string verweis, bool eigentuemer) => Handle > 0 && mandant.Connection.Run(() =>
            mandant.Connection.Execute("INSERT INTO KHKAdressenverweise (Mandant, Adresse, Kategorie, Verweis, Eigentuemer) VALUES (@p0, @p1, @p2, @p3, @p4)",
                mandant.Id, Handle, kategorie, verweis, (short)(eigentuemer ? -1 : 0)) == 1);
    }
}

namespace Sagede.OfficeLine.Security
{
    public enum UserRights { Gui }
    public enum ClientRights { None, ReadOnly, Full }

    public sealed class OLUser
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool IsNTGroup { get; internal set; }
        public List<OLGroup> Groups { get; } = new List<OLGroup>();
    }

    public sealed class OLGroup { public string Name { get; internal set; } }

    /// <summary>Users, groups, client rights and privileges from the OL* tables.</summary>
    public sealed class OLSecurity
    {
        readonly Engine.Mandant mandant;
        internal OLSecurity(Engine.Mandant mandant) { this.mandant = mandant; }

        public IEnumerable<OLUser> Users
        {
            get
            {
                var users = new Dictionary<string, OLUser>();
                using (var reader = mandant.Connection.Sql("SELECT U.Benutzer, U.Anzeigename, U.IstNTGruppe, G.Gruppe FROM OLBenutzer U LEFT JOIN OLBenutzerGruppen G ON G.Benutzer=U.Benutzer ORDER BY G.Gruppe").ExecuteReader())
                    while (reader.Read())
                    {
                        string name = (string)reader["Benutzer"];
                        OLUser user;
                        if (!users.TryGetValue(name, out user))
                            users[name] = user = new OLUser { Name = name, DisplayName = reader["Anzeigename"] as string, IsNTGroup = Convert.ToInt32(reader["IstNTGruppe"]) != 0 };
                        if (reader["Gruppe"] is string group) user.Groups.Add(new OLGroup { Name = group });
                    }
                return users.Values.ToList();
            }
        }

        public ClientRights ValidateUser(short mandantId, UserRights rights, string user)
        {
            var right = mandant.Connection.Scalar("SELECT Recht FROM OLMandantenrechte WHERE Mandant=@p0 AND Benutzer=@p1", mandantId, user) as string;
            ClientRights value;
            return right != null && Enum.TryParse(right, out value) ? value : ClientRights.None;
        }

        public bool ValidateUserPrivilegeRead(string privilege, string sub, string user, short mandantId) => Privilege("Lesen", privilege, user, mandantId);
        public bool ValidateUserPrivilegeInsert(string privilege, string sub, string user, short mandantId) => Privilege("Einfuegen", privilege, user, mandantId);
        public bool ValidateUserPrivilegeUpdate(string privilege, string sub, string user, short mandantId) => Privilege("Aendern", privilege, user, mandantId);

        bool Privilege(string verb, string privilege, string user, short mandantId) =>
            mandant.Connection.Scalar("SELECT 1 FROM OLPrivilegien WHERE Mandant=@p0 AND Benutzer=@p1 AND Schluessel=@p2 AND " + verb + "<>0", mandantId, user, privilege) != null;
    }
}
