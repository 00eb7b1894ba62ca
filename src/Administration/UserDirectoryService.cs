/*
 * Serves a read-only directory of the current client's users as one item. GetItem checks the
 * request key through MatchesDirectory, then walks the users of Mandant.Security in
 * case-insensitive name order. It adds one child container per non-group account that holds some
 * GUI right, carrying its display name, right level and sorted group names. Lists are reported as
 * not found, writes are forbidden, and Execute throws NotSupportedException.
 */
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Security;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
using System;
using System.Linq;

namespace IxlaNo.Administration
{
    public sealed class UserDirectoryService : DataServiceBase
    {
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request)
        {
            // A null request or a key naming anything else yields NotFound, while a blank key
            // passes the check.
            if (request == null || !MatchesDirectory(request.Key, "Verzeichnis"))
                return DataActionResult.NotFound<DataContainer>();

            var access = Mandant.Security;
            var users = new DataContainerSet();
            foreach (var account in access.Users.OrderBy(account => account.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Windows groups and accounts ending in _DEFAULTUSER are dropped before any rights
                // lookup.
                if (account.IsNTGroup || account.Name.EndsWith("_DEFAULTUSER", StringComparison.OrdinalIgnoreCase))
                    continue;

                var right = access.ValidateUser(Mandant.Id, UserRights.Gui, account.Name);
                // Accounts with no GUI right on this client are skipped, so Anzahl counts only
                // users with access.
                if (right == ClientRights.None)
                    continue;

                var user = new DataContainer { KeyValue = account.Name };
                user["Benutzername"] = account.Name;
                user["Anzeigename"] = account.DisplayName;
                user["Mandantenrecht"] = right.ToString();
                // Group names are sorted case-insensitively and joined, e.g. Verkauf and admin
                // give "admin, Verkauf".
                user["Berechtigungsgruppen"] = string.Join(", ", account.Groups.Select(group => group.Name)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
                users.Add(user);
            }

            var directory = new DataContainer { KeyValue = "Verzeichnis" };
            directory["Schluessel"] = "Verzeichnis";
            directory["Mandant"] = (int)Mandant.Id;
            directory["Anzahl"] = users.Count;
            directory.SetChild("Benutzer", users);
            return DataActionResult.Succeeded(directory);
        }

        private static bool MatchesDirectory(string raw, string expected)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return true;
            // Surrounding quotes and everything from the first semicolon are removed, so
            // 'Verzeichnis;1' compares as Verzeichnis.
            var text = raw.Trim().Trim('\'').Split(';')[0];
            if (string.Equals(text, expected, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                // If the plain comparison fails, the key may be the Base64 form of the UTF-8 text;
                // non-Base64 input returns false.
                return string.Equals(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text)), expected, StringComparison.OrdinalIgnoreCase);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request)
        {
            return DataActionResult.NotFound<DataContainerSet>();
        }

        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            return DataActionResult.Forbidden<DataContainer>("Das Benutzerverzeichnis ist schreibgeschützt.");
        }

        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request)
        {
            return DataActionResult.Forbidden<DataContainer>("Das Benutzerverzeichnis ist schreibgeschützt.");
        }

        public override DataActionResult Delete(DataActionRequest request)
        {
            return DataActionResult.Forbidden("Das Benutzerverzeichnis ist schreibgeschützt.");
        }

        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request)
        {
            throw new NotSupportedException();
        }
    }
}
