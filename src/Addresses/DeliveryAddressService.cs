/*
 * Provides create, read, update and delete for delivery addresses, which are Sage addresses of
 * category 41 (DeliveryCategory). Create, GetItem, Update and Delete each check Allowed first. The
 * three writing actions open a transaction on the mandant's main connection and lock rows through
 * query hints. They then call the Sage address manager and commit only after every check passes.
 * Any early return or exception leaves committed false, so the finally block rolls back. Apply and
 * Reply both walk the Fields map, so incoming and outgoing data share one field list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;

namespace IxlaNo.Addresses;

public sealed class DeliveryAddressService : DataServiceBase
{
    /// <summary>
    /// Create writes this category, IsDeliveryAddress requires it of stored rows and
    /// IsDeliveryInput accepts it as the only explicit input value. ReadOwner's SQL repeats it as a
    /// literal 41, so both must change together.
    /// </summary>
    private const short DeliveryCategory = 41;
    /// <summary>
    /// Handles, ids and field values are converted without depending on the server's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the request and response field names to Sage address properties. Apply and Reply both
    /// iterate this map, so a new entry becomes writable and returned at once.
    /// </summary>
    private static readonly Dictionary<string, AdressePropEnum> Fields = new()
    {
        // Wire DTO names differ from Sage's adapter contract (MC/N1/N2/LK).
        ["Matchcode"] = AdressePropEnum.adpMC,
        ["Name1"] = AdressePropEnum.adpN1,
        ["Name2"] = AdressePropEnum.adpN2,
        ["Strasse"] = AdressePropEnum.adpStrasse,
        ["Land"] = AdressePropEnum.adpLK,
        ["PLZ"] = AdressePropEnum.adpPLZ,
        ["Ort"] = AdressePropEnum.adpOrt
    };

    /// <summary>
    /// Creates a delivery address under the account that owns the given Hauptadresse and returns it
    /// as built by Reply. Input needs Name1, Matchcode, a Kategorie that is absent, null or 41, a
    /// positive Hauptadresse and no positive Adresse, because Sage assigns the new handle.
    /// </summary>
    public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
    {
        if (!Allowed()) return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Adresspflege fehlt.");
        var data = request?.Data;
        if (data == null || !IsDeliveryInput(data) || !HasText(data, "Name1") || !HasText(data, "Matchcode"))
            return Invalid("Name1, Matchcode und die Adresskategorie 41 sind erforderlich.");
        // ReadId gives 0 for a missing, null or DBNull value, so a missing Hauptadresse fails the
        // owner <= 0 test.
        var owner = ReadId(data, "Hauptadresse");
        if (owner <= 0 || ReadId(data, "Adresse") > 0)
            return Invalid("Bei Anlage ist die Hauptadresse eines Kontos erforderlich. Sage vergibt die neue Adresse.");

        var connection = Mandant.MainDevice.GenericConnection;
        // Locks taken by the account lookup last until commit or rollback, so the owning account
        // row stays fixed until the link is written.
        connection.BeginTransaction();
        // This is set only after CommitTransaction returns. Every earlier return, and any
        // exception, lets finally roll back.
        var committed = false;
        try
        {
            string? customer = null;
            using (var reader = AddressQuery(
                       "SELECT Kto FROM KHKKontokorrent WITH (HOLDLOCK) WHERE Mandant = @Mandant AND Adresse = @Adresse",
                       owner))
            {
                // HOLDLOCK keeps the matched KHKKontokorrent rows locked for the rest of the
                // transaction.
                if (reader.Read()) customer = Convert.ToString(reader["Kto"], Invariant);
                // A second row would make the owner ambiguous, so creation is refused.
                if (reader.Read()) return Invalid("Die Hauptadresse ist mehreren Konten zugeordnet.");
            }
            // This also covers no row at all and a Kto that is blank.
            if (string.IsNullOrWhiteSpace(customer)) return Invalid("Die Hauptadresse gehört zu keinem Sage-Konto.");

            // Handle 0 yields a new object. AddNew starts a category-41 record, Apply copies the
            // posted fields, and Update stores it. Only a positive Handle afterwards is accepted.
            var address = Mandant.AdressManager.CreateAdresse(0);
            address.AddNew(DeliveryCategory);
            Apply(data, address);
            if (!address.Update() || address.Handle <= 0)
                return Invalid("Sage hat die Anlage der Lieferanschrift abgelehnt.");
            // Sage links sub-handles as owner.address inside the caller's transaction.
            var verweis = customer + "." + address.Handle.ToString(Invariant);
            // For account "D10001" and new handle 523, the link is "D10001.523". ReadOwner later
            // recovers the account by matching that prefix.
            if (!address.UpdateLink(DeliveryCategory, verweis, true))
                return Invalid("Sage konnte die Lieferanschrift dem Hauptkonto nicht zuordnen.");
            connection.CommitTransaction();
            committed = true;
            return DataActionResult.Succeeded(Reply(address, customer));
        }
        finally
        {
            if (!committed) connection.RollbackTransaction();
        }
    }

    /// <summary>
    /// Returns a delivery address with its owning account. For a category-0 address it returns the
    /// address with its lowest account number instead. Any other handle, or a category-0 address
    /// without an account, gives NotFound. No transaction or lock is taken here.
    /// </summary>
    public override DataActionResult<DataContainer> GetItem(DataActionRequest request)
    {
        if (!Allowed()) return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Adresspflege fehlt.");
        if (!TryKey(request, out var handle)) return DataActionResult.NotFound<DataContainer>();
        if (IsDeliveryAddress(handle, false))
        {
            var delivery = Mandant.AdressManager.CreateAdresse(handle, DeliveryCategory);
            // Kto is null in the reply when ReadOwner finds no matching link.
            return DataActionResult.Succeeded(Reply(delivery, ReadOwner(handle)));
        }

        string owner;
        // TOP (1) with ORDER BY K.Kto picks the lowest account number when several accounts share
        // the address, so repeated calls agree.
        using (var reader = AddressQuery(@"
SELECT TOP (1) K.Kto
FROM KHKKontokorrent K
INNER JOIN KHKAdressen A ON A.Mandant=K.Mandant AND A.Adresse=K.Adresse
WHERE K.Mandant=@Mandant AND K.Adresse=@Adresse AND A.Kategorie=0
ORDER BY K.Kto", handle))
        {
            if (!reader.Read()) return DataActionResult.NotFound<DataContainer>();
            owner = Convert.ToString(reader["Kto"], Invariant)!;
        }
        // Category 0 is passed so the reply does not report Reply's default of 41.
        return DataActionResult.Succeeded(Reply(
            Mandant.AdressManager.CreateAdresse(handle), owner, 0));
    }

    /// <summary>
    /// Changes the fields of an existing delivery address, keyed by the request key or
    /// Data.KeyValue. The address cannot be moved to another account or handle.
    /// </summary>
    public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request)
    {
        if (!Allowed()) return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Adresspflege fehlt.");
        if (!TryKey(request, out var handle) || request.Data == null || !IsDeliveryInput(request.Data))
            return Invalid("Der Sage-Schlüssel und die Adresskategorie 41 sind erforderlich.");
        // && binds tighter than ||. So any positive Hauptadresse is rejected, and so is a positive
        // Adresse that differs from the key. An Adresse equal to the key passes.
        if (ReadId(request.Data, "Hauptadresse") > 0
            || ReadId(request.Data, "Adresse") > 0 && ReadId(request.Data, "Adresse") != handle)
            return Invalid("Adresse und Hauptkonto können bei dieser Änderung nicht gewechselt werden.");
        var connection = Mandant.MainDevice.GenericConnection;
        connection.BeginTransaction();
        var committed = false;
        try
        {
            // With locked set to true, the KHKAdressen row stays update-locked until commit or
            // rollback, so its category cannot change between this check and the save.
            if (!IsDeliveryAddress(handle, true))
                return DataActionResult.Forbidden<DataContainer>(
                    "Nur Lieferanschriften der Kategorie 41 können geändert werden.");
            // The owner is captured before the edit so it can be compared after Update.
            var customer = ReadOwner(handle)!;
            var address = Mandant.AdressManager.CreateAdresse(handle, DeliveryCategory);
            if (!address.IsValid)
                return Invalid("Sage konnte die Lieferanschrift nicht zur Bearbeitung öffnen.");
            Apply(request.Data, address);
            // Category and owner are read again inside the transaction. If the save changed either
            // one, everything is rolled back.
            if (!address.Update() || !IsDeliveryAddress(handle, true) || ReadOwner(handle) != customer)
                return Invalid("Sage hat die Änderung der Lieferanschrift abgelehnt.");
            connection.CommitTransaction();
            committed = true;
            return DataActionResult.Succeeded(Reply(address, customer, DeliveryCategory));
        }
        finally
        {
            if (!committed) connection.RollbackTransaction();
        }
    }

    /// <summary>
    /// Deletes a delivery address only when DeleteAdresse reports adrDestroyByAllLinks. Any other
    /// result is refused and rolled back. A missing privilege and a missing key produce the same
    /// Forbidden answer.
    /// </summary>
    public override DataActionResult Delete(DataActionRequest request)
    {
        if (!Allowed() || !TryKey(request, out var handle))
            return DataActionResult.Forbidden("Die Sage-Berechtigung oder der Adressschlüssel fehlt.");
        var connection = Mandant.MainDevice.GenericConnection;
        connection.BeginTransaction();
        var committed = false;
        try
        {
            // The locked check holds the row until the delete commits or rolls back.
            if (!IsDeliveryAddress(handle, true))
                return DataActionResult.Forbidden("Nur Lieferanschriften der Kategorie 41 können gelöscht werden.");
            var result = Mandant.AdressManager.DeleteAdresse(handle);
            if (result != AdresseDeleteResult.adrDestroyByAllLinks)
                return DataActionResult.Forbidden("Sage hat die Löschung der Lieferanschrift abgelehnt.");
            connection.CommitTransaction();
            committed = true;
            return DataActionResult.Succeeded();
        }
        finally
        {
            if (!committed) connection.RollbackTransaction();
        }
    }

    private bool Allowed()
    {
        // Checks the current user's update privilege on a fixed privilege key for the current
        // mandant.
        return Mandant.Security.ValidateUserPrivilegeUpdate("ediAdressenstamm.Sage.System", string.Empty, Mandant.Benutzer.Name, Mandant.Id);
    }

    /// <summary>
    /// Returns true only when the row exists in this mandant with Kategorie 41. Pass locked as true
    /// only inside a transaction, because UPDLOCK with HOLDLOCK keeps the row locked until that
    /// transaction ends.
    /// </summary>
    private bool IsDeliveryAddress(int handle, bool locked)
    {
        var suffix = locked ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
        using var reader = AddressQuery(
            "SELECT Kategorie FROM KHKAdressen" + suffix + " WHERE Mandant = @Mandant AND Adresse = @Adresse",
            handle);
        return reader.Read()
            && Convert.ToInt32(reader["Kategorie"], Invariant) == DeliveryCategory;
    }

    private string? ReadOwner(int handle)
    {
        // Matches an account when Kto plus a dot is the start of a category-41 link's Verweis, the
        // owner.handle form Create writes. Kto "D10001" matches "D10001.523", but "D1000" does
        // not, since the dot must follow directly. The first row by Eigentuemer, then Kto, is
        // returned, or null when there is none.
        using var reader = AddressQuery(@"
SELECT TOP (1) K.Kto
FROM KHKAdressenverweise V
INNER JOIN KHKKontokorrent K ON K.Mandant=V.Mandant AND K.Kto+'.'=LEFT(V.Verweis,LEN(K.Kto)+1)
WHERE V.Mandant=@Mandant AND V.Kategorie=41 AND V.Adresse=@Adresse
ORDER BY V.Eigentuemer, K.Kto", handle);
        return reader.Read() ? Convert.ToString(reader["Kto"], Invariant) : null;
    }

    private IGenericReader AddressQuery(string sql, int address)
    {
        // The SQL must use @Mandant and @Adresse. Callers dispose the returned reader.
        var command = Mandant.MainDevice.GenericConnection.CreateSqlStringCommand(sql, false);
        command.AppendInParameter("Mandant", typeof(short), Mandant.Id);
        command.AppendInParameter("Adresse", typeof(int), address);
        return command.ExecuteReader();
    }

    private static void Apply(DataContainer data, Adresse address)
    {
        // Only Fields entries present in the input are written, as invariant strings. Keys that
        // are absent leave the Sage property unchanged.
        foreach (var field in Fields)
            if (data.TryGetValue(field.Key, out var value))
                address.SetProperty(field.Value, Convert.ToString(value, Invariant));
    }

    /// <summary>
    /// KeyValue and Adresse carry the handle, Kto the owner and Kategorie the given category. Every
    /// Fields property is read with an empty-string default.
    /// </summary>
    private static DataContainer Reply(Adresse address, string? owner, short category = DeliveryCategory)
    {
        var data = new DataContainer();
        data.KeyValue = address.Handle.ToString(Invariant);
        data["Adresse"] = address.Handle;
        data["Kategorie"] = category;
        data["Kto"] = owner;
        foreach (var field in Fields)
            data[field.Key] = address.GetProperty(field.Value, string.Empty);
        return data;
    }

    /// <summary>
    /// Tries the request key first, then the KeyValue of typed request data. Returns false for a
    /// null request or when neither value parses.
    /// </summary>
    internal static bool TryKey(DataActionRequest? request, out int handle)
    {
        handle = 0;
        var typed = request as DataActionRequest<DataContainer>;
        return request != null
               && (SageNumericKey.TryRead(request.Key, out handle)
                   || typed?.Data != null && SageNumericKey.TryRead(typed.Data.KeyValue, out handle));
    }

    private static bool HasText(DataContainer data, string name) =>
        data.TryGetValue(name, out object? raw) && !string.IsNullOrWhiteSpace(Convert.ToString(raw, Invariant));

    /// <summary>
    /// A missing or null Kategorie counts as delivery input, so clients may omit it.
    /// </summary>
    private static bool IsDeliveryInput(DataContainer data) =>
        !data.TryGetValue("Kategorie", out var raw) || raw == null
        || Convert.ToInt32(raw, Invariant) == DeliveryCategory;

    /// <summary>
    /// 0 means "not given", and callers treat it like any non-positive id.
    /// </summary>
    private static int ReadId(DataContainer data, string name) =>
        data.TryGetValue(name, out object? raw) && raw != null && raw != DBNull.Value
            ? Convert.ToInt32(raw, Invariant)
            : 0;

    private static DataActionResult<DataContainer> Invalid(string message) =>
        DataActionResult.ValidationFailed<DataContainer>(message);

    /// <summary>
    /// Listing is not offered.
    /// </summary>
    public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) =>
        DataActionResult.NotFound<DataContainerSet>();

    public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) =>
        throw new NotSupportedException();
}
