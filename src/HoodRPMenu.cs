/*
 * Keeps a role-play record for each player (licences, jobs, arrest warrants, properties) and a
 * list of property sales, and shows them in BoneMenu pages. The owner account, while hosting a
 * Fusion lobby, edits both through admin pages. Each edit is saved to JSON under the MelonLoader
 * user data folder and relayed to clients. Every client rebuilds its personal pages from the last
 * profile it received and raises notifications for new entries. Initialize must run once before
 * Update does anything, and the admin pages come and go as the owner account appears in or leaves
 * the player list.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using UnityEngine;
using System.IO;
using System.Reflection;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using System.Linq;

namespace bonelab_template
{
    /// <summary>
    /// All state is static and shared by the menu callbacks, the network receive entry points and
    /// Update, so every path reads and writes the same lists.
    /// </summary>
    internal static class HoodRPMenu
    {

        // This is the only Steam account allowed to create licences, jobs,
        // and arrest warrants. Missing SteamID64 digits silently changes the
        // owner, so keep this number exact.
        internal const ulong OwnerSteamId = 76561199061832735UL;

        /// <summary>
        /// Used as the map name and key prefix of every built-in map point, so property sale keys
        /// look like HOOD.CORNER/House1.
        /// </summary>
        private const string HoodCornerMapName = "HOOD.CORNER";

        /// <summary>
        /// Ordinal strings stored in each record's Licenses set; renaming one here leaves saved
        /// records holding the old text, and its toggle then starts unchecked.
        /// </summary>
        private static readonly string[] LicenseNames =
        {
            "Driving",
            "Gun License Tier 1",
            "Gun License Tier 2",
            "Gun License Tier 3",
            "Property",
            "Business"
        };

        /// <summary>
        /// Job toggles offered per player; these exact strings are stored in records and sent in
        /// profiles.
        /// </summary>
        private static readonly string[] JobNames =
        {
            "Police",
            "Store Clerk",
            "Delivery Driver",
            "Taxi Driver",
            "Illegal Supplier"
        };

        /// <summary>
        /// Builds "House 1".."House 8", "Apartment 1".."3", "Store 1".."3" and "Warehouse 1".."3",
        /// which matches what FormatAddress makes from the built-in point names, so property
        /// toggles can find their sale records.
        /// </summary>
        private static readonly string[] PropertyNames =
            Enumerable.Range(1, 8).Select(number => $"House {number}")
                .Concat(Enumerable.Range(1, 3).Select(number => $"Apartment {number}"))
                .Concat(Enumerable.Range(1, 3).Select(number => $"Store {number}"))
                .Concat(Enumerable.Range(1, 3).Select(number => $"Warehouse {number}")).ToArray();

        /// <summary>
        /// Saved form of one player's data in players.json; System.Text.Json fills these public
        /// setters, and a JSON null can leave a collection null.
        /// </summary>
        private sealed class PlayerRecord
        {
            public ulong PlatformId { get; set; }
            public string LastKnownName { get; set; } = string.Empty;
            /// <summary>
            /// Ordinal comparison, so entries differing only in case count as different licences.
            /// </summary>
            public HashSet<string> Licenses { get; set; } = new(StringComparer.Ordinal);
            public HashSet<string> Jobs { get; set; } = new(StringComparer.Ordinal);
            /// <summary>
            /// A list, not a set; duplicates are kept out by the check in the Add warrant callback.
            /// </summary>
            public List<string> Warrants { get; set; } = new();
            public HashSet<string> Properties { get; set; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Network copy of one PlayerRecord, addressed to a single player by TargetPlatformId;
        /// collections travel as arrays.
        /// </summary>
        internal sealed class ProfileData : INetSerializable
        {
            public ulong TargetPlatformId;
            public string DisplayName = string.Empty;
            public string[] Jobs = Array.Empty<string>();
            public string[] Licenses = Array.Empty<string>();
            public string[] Warrants = Array.Empty<string>();
            public string[] Properties = Array.Empty<string>();

            /// <summary>
            /// Sender and receiver read and write through this one method, so the field order here
            /// is the wire order and must stay the same on both sides.
            /// </summary>
            public void Serialize(INetSerializer serializer)
            {
                serializer.SerializeValue(ref TargetPlatformId);
                serializer.SerializeValue(ref DisplayName);
                serializer.SerializeValue(ref Jobs);
                serializer.SerializeValue(ref Licenses);
                serializer.SerializeValue(ref Warrants);
                serializer.SerializeValue(ref Properties);
            }

            public int? GetSize() => null;
        }

        /// <summary>
        /// Carries one announcement string to other clients.
        /// </summary>
        internal sealed class AnnouncementData : INetSerializable
        {
            public string Text = string.Empty;

            public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Text);

            public int? GetSize() => null;
        }

        /// <summary>
        /// Network copy of PropertySaleRecord; a client applies it by matching Key.
        /// </summary>
        internal sealed class PropertySaleData : INetSerializable
        {
            public string Key = string.Empty;
            public string MapName = string.Empty;
            public string PointName = string.Empty;
            public string Address = string.Empty;
            public bool IsOwned;
            public ulong BuyerPlatformId;
            public string BuyerName = string.Empty;
            public string PriceText = "For Sale";
            public float X, Y, Z, ForwardX, ForwardY, ForwardZ;

            /// <summary>
            /// Wire order again; adding a field means adding it here in the same place on every
            /// build that talks to the others.
            /// </summary>
            public void Serialize(INetSerializer serializer)
            {
                serializer.SerializeValue(ref Key);
                serializer.SerializeValue(ref MapName);
                serializer.SerializeValue(ref PointName);
                serializer.SerializeValue(ref Address);
                serializer.SerializeValue(ref IsOwned);
                serializer.SerializeValue(ref BuyerPlatformId);
                serializer.SerializeValue(ref BuyerName);
                serializer.SerializeValue(ref PriceText);
                serializer.SerializeValue(ref X);
                serializer.SerializeValue(ref Y);
                serializer.SerializeValue(ref Z);
                serializer.SerializeValue(ref ForwardX);
                serializer.SerializeValue(ref ForwardY);
                serializer.SerializeValue(ref ForwardZ);
            }

            public int? GetSize() => null;
        }

        /// <summary>
        /// Saved form of one property sale in property-sales.json, keyed by "MapName/PointName" and
        /// compared case-insensitively.
        /// </summary>
        private sealed class PropertySaleRecord
        {
            public string Key { get; set; } = string.Empty;
            public string MapName { get; set; } = string.Empty;
            public string PointName { get; set; } = string.Empty;
            public string Address { get; set; } = string.Empty;
            public bool IsOwned { get; set; }
            public ulong BuyerPlatformId { get; set; }
            public string BuyerName { get; set; } = string.Empty;
            public string PriceText { get; set; } = "For Sale";
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float ForwardX { get; set; }
            public float ForwardY { get; set; }
            public float ForwardZ { get; set; }
        }

        /// <summary>
        /// A named position and facing on a map, saved in map-points.json; CapturedAtUtc is never
        /// set by the code here.
        /// </summary>
        private sealed class MapPoint
        {
            public string MapName { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string CapturedAtUtc { get; set; } = string.Empty;
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float ForwardX { get; set; }
            public float ForwardY { get; set; }
            public float ForwardZ { get; set; }
        }

        /// <summary>
        /// Shared by every load and save so all three JSON files are written indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private static readonly List<PlayerRecord> Records = new();
        private static readonly List<MapPoint> MapPoints = new();
        private static readonly List<PropertySaleRecord> PropertySales = new();
        private static Page? _homePage;
        private static Page? _playersPage;
        private static Page? _salesPage;
        private static Page? _propertyOverviewPage;
        private static Page? _personalJobsPage;
        private static Page? _personalLicensesPage;
        private static Page? _personalWarrantsPage;
        private static Page? _personalPropertiesPage;
        /// <summary>
        /// The first three entries are always the fixed Players, Sales and Overview pages;
        /// RefreshPlayers relies on that order when it drops everything after index 3.
        /// </summary>
        private static readonly List<Page> AdminPages = new();
        private static bool _loaded;
        private static bool _adminPagesVisible;
        /// <summary>
        /// Host state seen at the last player refresh, so Update rebuilds the admin pages only when
        /// hosting starts or stops.
        /// </summary>
        private static bool _lastHostState;
        /// <summary>
        /// Holds the text typed on whichever player's warrant page was last edited; Add warrant
        /// reads it, then clears it.
        /// </summary>
        private static string _pendingWarrantReason = string.Empty;
        private static string _pendingAnnouncement = string.Empty;
        /// <summary>
        /// Sorted, comma-joined platform IDs of the current lobby, e.g. "111,222"; a change in it
        /// triggers a full resync.
        /// </summary>
        private static string _rosterSignature = string.Empty;
        /// <summary>
        /// Last profile this client accepted; null until the first one arrives, which makes the
        /// first profile a silent baseline.
        /// </summary>
        private static ProfileData? _receivedProfile;
        private static DateTime _nextRosterCheck;

        /// <summary>
        /// Guarded by _loaded so repeated calls do not add duplicate records or build a second
        /// HoodRP page.
        /// </summary>
        public static void Initialize()
        {
            if (_loaded)
                return;
            _loaded = true;

            // Records and map points must be loaded before EnsurePropertySaleRecords, which builds
            // sales from the map points and takes owners from the player records.
            LoadRecords();
            LoadMapPoints();
            LoadPropertySales();
            EnsurePropertySaleRecords();
            // Page.Root is the BoneMenu root; the personal pages below are made first, and the
            // admin pages are added later by CreateAdminPages.
            _homePage = Page.Root.CreatePage("HoodRP", Color.white);

            _personalJobsPage = _homePage.CreatePage("Jobs", Color.white);
            _personalLicensesPage = _homePage.CreatePage("Licenses", Color.white);
            _personalWarrantsPage = _homePage.CreatePage("Arrest Warrants", Color.white);
            _personalPropertiesPage = _homePage.CreatePage("Properties", Color.white);
            // A placeholder button with no action, rebuilt as the first entry each time
            // RefreshPersonalPages runs.
            _personalJobsPage.CreateFunction("Go ask owner for a job", Color.white, () => { });
            RefreshPersonalPages();
            UpdateAdminVisibility();
        }

        /// <summary>
        /// Called every frame by the host mod; does nothing until Initialize has set _loaded.
        /// </summary>
        public static void Update()
        {
            if (!_loaded)
                return;

            HoodRPNetwork.Register();
            UpdateAdminVisibility();
            // Only tracked while the admin pages exist; CreateAdminPages records the starting
            // state, so the first frame after creation does not trigger a second refresh.
            if (_adminPagesVisible && _lastHostState != IsFusionHost)
            {
                _lastHostState = IsFusionHost;
                RefreshPlayers();
            }

            // Polls at most every two seconds. When the joined or left player IDs change, it
            // resends every profile and every sale so newcomers get current data.
            if (CanAdminister() && DateTime.UtcNow >= _nextRosterCheck)
            {
                _nextRosterCheck = DateTime.UtcNow.AddSeconds(2);
                // Example: IDs 300, 100 and 200 give "100,200,300", so the same roster in a
                // different order does not count as a change.
                string signature = string.Join(
                    ",",
                    PlayerIDManager.PlayerIDs
                        .Where(id => id != null)
                        .Select(id => id.PlatformID)
                        .OrderBy(id => id));
                if (signature != _rosterSignature)
                {
                    _rosterSignature = signature;
                    SyncAllPlayers();
                    SyncAllPropertySales();
                }
            }
        }

        /// <summary>
        /// Compares the local platform ID against the owner constant; every save and admin action
        /// depends on this check.
        /// </summary>
        private static bool IsOwnerAccount => PlayerIDManager.LocalPlatformID == OwnerSteamId;

        /// <summary>
        /// False when no network layer exists, so single-player sessions never count as hosting.
        /// </summary>
        private static bool IsFusionHost
        {
            get
            {
                return NetworkLayerManager.Layer != null && NetworkLayerManager.Layer.IsHost;
            }
        }

        private static string MapPointsPath
        {
            get
            {
                return Path.Combine(MelonEnvironment.UserDataDirectory, "HoodRP", "map-points.json");
            }
        }

        private static string PropertySalesPath
        {
            get
            {
                return Path.Combine(MelonEnvironment.UserDataDirectory, "HoodRP", "property-sales.json");
            }
        }

        /// <summary>
        /// Loaded points are kept, and built-in points are then added only where no saved point has
        /// the same map and name, ignoring case. A saved entry therefore overrides the built-in
        /// position.
        /// </summary>
        private static void LoadMapPoints()
        {
            try
            {
                // With no file, only the built-ins are used; they are not written to disk from
                // here.
                if (!File.Exists(MapPointsPath))
                {
                    MapPoints.AddRange(CreateDefaultMapPoints());
                    return;
                }
                // On a parse error the catch logs it and MapPoints may stay empty, so
                // EnsurePropertySaleRecords then creates no sales from it.
                List<MapPoint>? loaded = JsonSerializer.Deserialize<List<MapPoint>>(File.ReadAllText(MapPointsPath), JsonOptions);
                if (loaded != null)
                    MapPoints.AddRange(loaded.Where(point => point != null));
                foreach (MapPoint builtIn in CreateDefaultMapPoints())
                    if (!MapPoints.Any(point => string.Equals(point.MapName, builtIn.MapName, StringComparison.OrdinalIgnoreCase) && string.Equals(point.Name, builtIn.Name, StringComparison.OrdinalIgnoreCase)))
                        MapPoints.Add(builtIn);
            }
            catch (Exception exception)
            {
                MelonLogger.Error($"Could not load Hood RP map points: {exception}");
            }
        }

        // Built-in Hood Corner spawn points.
        private static List<MapPoint> CreateDefaultMapPoints()
        {
            var points = new List<MapPoint>();
            // Every built-in point faces +Z (forward 0,0,1); only the position differs.
            void Add(string name, float x, float y, float z) => points.Add(new MapPoint
            {
                MapName = HoodCornerMapName,
                Name = name,
                X = x,
                Y = y,
                Z = z,
                ForwardX = 0f,
                ForwardY = 0f,
                ForwardZ = 1f
            });
            // Names without spaces, such as House1 or Apt1; FormatAddress turns them into "House
            // 1" and "Apartment 1".
            Add("House1", -65.57154f, 46.070175f, -12.271128f);
            Add("House2", -77.294586f, 46.062447f, -12.288157f);
            Add("House3", -94.90837f, 46.06987f, -13.718668f);
            Add("House4", -102.89383f, 46.04728f, -17.317516f);
            Add("House5", -102.847946f, 46.056225f, -36.435905f);
            Add("House6", -96.37962f, 46.04966f, -41.63205f);
            Add("House7", -86.060715f, 46.043095f, -41.403534f);
            Add("House8", -53.114662f, 46.05062f, -35.175396f);
            Add("Apt1", -13.597889f, 49.436455f, -40.52955f);
            Add("Apt2", -9.562605f, 49.441925f, -43.40538f);
            Add("Apt3", -13.426546f, 49.420204f, -45.656578f);
            Add("Store1", -33.49939f, 46.133522f, -68.91946f);
            Add("Store2", -33.446625f, 46.134262f, -75.03934f);
            Add("Store3", -33.47553f, 46.131405f, -80.87401f);
            Add("Warehouse1", -145.59302f, 43.151596f, -41.56195f);
            Add("Warehouse2", -157.63231f, 43.18519f, -16.902931f);
            Add("Warehouse3", -147.25449f, 43.135384f, -5.1138783f);
            return points;
        }

        /// <summary>
        /// Admin pages are shown only when the local account is the owner and the owner's ID is in
        /// Fusion's player list. They are created or removed only when that answer changes.
        /// </summary>
        private static void UpdateAdminVisibility()
        {
            bool shouldShow = IsOwnerAccount && PlayerIDManager.HasPlayerID(OwnerSteamId);
            if (shouldShow == _adminPagesVisible)
                return;

            if (shouldShow)
                CreateAdminPages();
            else
                RemoveAdminPages();
        }

        /// <summary>
        /// Adds the three fixed admin pages in the order RefreshPlayers expects at the head of
        /// AdminPages, then fills them.
        /// </summary>
        private static void CreateAdminPages()
        {
            if (_adminPagesVisible)
                return;
            _playersPage = _homePage.CreatePage("Players (Admin)", Color.white);
            _salesPage = _homePage.CreatePage("Property Sales (Admin)", Color.white);
            _propertyOverviewPage = _homePage.CreatePage("Property Overview (Owner)", Color.white);
            AdminPages.Add(_playersPage);
            AdminPages.Add(_salesPage);
            AdminPages.Add(_propertyOverviewPage);
            _adminPagesVisible = true;
            // Records the host state now so the change check in Update starts from the right
            // value.
            _lastHostState = IsFusionHost;
            RefreshPlayers();
        }

        /// <summary>
        /// Removes the fixed admin pages and every per-player page from the menu; the nulls make
        /// later refresh calls return early.
        /// </summary>
        private static void RemoveAdminPages()
        {
            if (!_adminPagesVisible)
                return;

            _homePage.RemovePages(AdminPages.ToArray());
            AdminPages.Clear();
            _playersPage = null;
            _salesPage = null;
            _propertyOverviewPage = null;
            _adminPagesVisible = false;
        }

        /// <summary>
        /// Rebuilds the Players page from Fusion's current player list. It creates missing records,
        /// then saves and resyncs all records and sales. Menu callbacks and Update call it after
        /// most changes.
        /// </summary>
        private static void RefreshPlayers()
        {
            if (_playersPage == null)
                return;

            // Without owner host rights, the page shows only a hint, and the sales and overview
            // pages are left as they were.
            if (!CanAdminister())
            {
                _playersPage.RemoveAll();
                _playersPage.CreateFunction("Host a Fusion lobby to manage records", Color.white, () => { });
                return;
            }

            // Drops the announcement and per-player pages from the last rebuild, keeping the three
            // fixed pages at indices 0 to 2.
            foreach (Page page in AdminPages.Skip(3).ToArray())
                _playersPage.RemovePage(page);
            if (AdminPages.Count > 3)
                AdminPages.RemoveRange(3, AdminPages.Count - 3);

            // Clears the buttons and any remaining subpages, such as the announcement page made by
            // CreateAnnouncementPages.
            _playersPage.RemoveAll();

            _playersPage.CreateFunction("Refresh Fusion players", Color.white, RefreshPlayers);
            CreateAnnouncementPages();
            RefreshPropertySalesPage();
            RefreshPropertyOverviewPage();

            // Platform ID 0 is skipped; SyncPlayer also refuses ID 0, so such entries would never
            // get a profile.
            foreach (PlayerID playerId in PlayerIDManager.PlayerIDs.Where(id => id != null && id.PlatformID != 0).OrderBy(id => id.PlatformID))
            {
                string playerName = GetPlayerName(playerId);
                PlayerRecord record = GetOrCreateRecord(playerId.PlatformID, playerName);
                record.LastKnownName = playerName;

                // Shows only the last four digits to tell apart players with the same name, e.g.
                // 12345678 becomes "5678"; shorter IDs are shown whole.
                string steamIdSuffix = playerId.PlatformID.ToString();
                if (steamIdSuffix.Length > 4)
                    steamIdSuffix = steamIdSuffix.Substring(steamIdSuffix.Length - 4);
                Page playerPage = _playersPage.CreatePage($"{playerName} ({steamIdSuffix})", Color.white);
                AdminPages.Add(playerPage);
                CreatePlayerSubPages(playerPage, record);
            }

            // Saving happens here because GetOrCreateRecord may have added records and
            // LastKnownName may have changed.
            SaveRecords();
            SyncAllPlayers();
            SavePropertySales();
            SyncAllPropertySales();
        }

        /// <summary>
        /// The announcement page is added to AdminPages, so the next RefreshPlayers removes it
        /// along with the player pages.
        /// </summary>
        private static void CreateAnnouncementPages()
        {
            Page announcementPage = _playersPage.CreatePage("Server Announcement", Color.white);
            AdminPages.Add(announcementPage);
            // The field starts with any unsent text, so a rebuild does not lose what was typed.
            announcementPage.CreateString("Announcement text", Color.white, _pendingAnnouncement,
                value => _pendingAnnouncement = value ?? string.Empty);
            announcementPage.CreateFunction("Send to server", Color.white, SendAnnouncement);
        }

        /// <summary>
        /// Rebuilds one subpage per sale, with an Owned toggle and a buyer name field, both wired
        /// to save and sync right away.
        /// </summary>
        private static void RefreshPropertySalesPage()
        {
            if (_salesPage == null) return;
            _salesPage.RemoveAll();
            if (!CanAdminister())
            {
                _salesPage.CreateFunction("Host a Fusion lobby as the owner to manage property sales", Color.white, () => { });
                return;
            }

            _salesPage.CreateFunction("Saved on owner: UserData/HoodRP/property-sales.json", Color.white, () => { });
            // Iterates a copy because a received sale update can add to PropertySales while the
            // menu is built.
            foreach (PropertySaleRecord sale in PropertySales.ToArray())
            {
                Page salePage = _salesPage.CreatePage(sale.Address, Color.white);
                // Each callback captures its own sale object, so a toggle keeps acting on that
                // record even after the page list changes.
                salePage.CreateBool("Owned", Color.white, sale.IsOwned, owned => SetSaleOwned(sale, owned));
                // The buyer name goes through the same filter as warrants (no control characters
                // or angle brackets, at most 120 characters) and leaves IsOwned unchanged.
                salePage.CreateString("Buyer name", Color.white, sale.BuyerName ?? string.Empty, name =>
                {
                    if (!CanAdminister()) return;
                    sale.BuyerName = SanitizeWarrant(name);
                    SavePropertySales();
                    SyncPropertySale(sale);
                });
            }
        }

        /// <summary>
        /// Lists sales in two subpages, taken and unowned, sorted by address ignoring case, with a
        /// count in each title. An empty group gets a placeholder line.
        /// </summary>
        private static void RefreshPropertyOverviewPage()
        {
            if (_propertyOverviewPage == null)
                return;

            _propertyOverviewPage.RemoveAll();

            // Both groups come from the same PropertySales list; every sale falls into exactly one
            // of them.
            var ownedProperties = PropertySales
                .Where(sale => sale.IsOwned)
                .OrderBy(sale => sale.Address, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var unownedProperties = PropertySales
                .Where(sale => !sale.IsOwned)
                .OrderBy(sale => sale.Address, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            Page ownedPage = _propertyOverviewPage.CreatePage($"Taken ({ownedProperties.Length})", Color.white);
            foreach (PropertySaleRecord sale in ownedProperties)
            {
                string owner = string.IsNullOrWhiteSpace(sale.BuyerName) ? "Owner not recorded" : sale.BuyerName;
                ownedPage.CreateFunction($"{sale.Address} — {owner}", Color.white, () => { });
            }
            if (ownedProperties.Length == 0)
                ownedPage.CreateFunction("No properties are taken", Color.white, () => { });

            Page unownedPage = _propertyOverviewPage.CreatePage($"Unowned ({unownedProperties.Length})", Color.white);
            foreach (PropertySaleRecord sale in unownedProperties)
                unownedPage.CreateFunction(sale.Address, Color.white, () => { });
            if (unownedProperties.Length == 0)
                unownedPage.CreateFunction("No properties are unowned", Color.white, () => { });
        }

        /// <summary>
        /// Clearing ownership also clears the buyer name and ID. Setting it keeps whatever buyer
        /// was recorded before.
        /// </summary>
        private static void SetSaleOwned(PropertySaleRecord sale, bool owned)
        {
            if (!CanAdminister()) return;
            sale.IsOwned = owned;
            // The player record's Properties set is not updated here, so a player's profile can
            // still list a property whose sale is marked unowned.
            if (!owned)
            {
                sale.BuyerName = string.Empty;
                sale.BuyerPlatformId = 0;
            }
            SavePropertySales();
            SyncPropertySale(sale);
            RefreshPropertySalesPage();
            RefreshPropertyOverviewPage();
        }

        /// <summary>
        /// Matches a property toggle name to a sale by normalized address or by point name, e.g.
        /// "Apartment 2" matches a sale with PointName "Apt2"; returns null when nothing matches.
        /// </summary>
        private static PropertySaleRecord? FindSaleForProperty(string property)
        {
            string normalized = NormalizePropertyName(property);
            return PropertySales.FirstOrDefault(sale =>
                NormalizePropertyName(sale.Address) == normalized ||
                NormalizePropertyName(sale.PointName) == normalized);
        }

        /// <summary>
        /// Keeps only letters and digits, then expands a leading "Apt". For example, "Apt 3"
        /// becomes "Apt3", then "Apartment3", and "Apartment 3" also becomes "Apartment3". Null
        /// becomes an empty string.
        /// </summary>
        private static string NormalizePropertyName(string name)
        {
            string compact = new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            // The check ignores case, so "apt1" becomes "Apartment1"; other text keeps its
            // original case.
            return compact.StartsWith("Apt", StringComparison.OrdinalIgnoreCase) ? "Apartment" + compact.Substring(3) : compact;
        }

        /// <summary>
        /// Puts a space after a known prefix. "House5" becomes "House 5" and "Apt2" becomes
        /// "Apartment 2". Names with no known prefix come back unchanged.
        /// </summary>
        private static string FormatAddress(string pointName)
        {
            string value = pointName ?? string.Empty;
            // "Apt" is tested before "Apartment", so "Apartment4" matches "Apt" first and yields
            // "Apartment artment4".
            foreach (string prefix in new[] { "House", "Apt", "Apartment", "Store", "Warehouse" })
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return (prefix == "Apt" ? "Apartment" : prefix) + " " + value.Substring(prefix.Length);
            return value;
        }

        /// <summary>
        /// Makes sure every map point has a sale record and brings the stored position and address
        /// back in line with the point each time. A new sale takes its owner from any player record
        /// whose Properties contains the formatted address.
        /// </summary>
        private static void EnsurePropertySaleRecords()
        {
            foreach (MapPoint point in MapPoints)
            {
                // Example key: HOOD.CORNER/Store2; lookups by key ignore case.
                string key = point.MapName + "/" + point.Name;
                PropertySaleRecord? sale = PropertySales.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
                if (sale == null)
                {
                    sale = new PropertySaleRecord { Key = key, MapName = point.MapName, PointName = point.Name, Address = FormatAddress(point.Name), PriceText = DefaultPropertyPrice(point.Name) };
                    // Only the first matching record is used if several players list the same
                    // address.
                    PlayerRecord? owner = Records.FirstOrDefault(record => record.Properties != null && record.Properties.Contains(sale.Address));
                    if (owner != null)
                    {
                        sale.IsOwned = true;
                        sale.BuyerPlatformId = owner.PlatformId;
                        sale.BuyerName = owner.LastKnownName;
                    }
                    PropertySales.Add(sale);
                }
                sale.MapName = point.MapName;
                sale.PointName = point.Name;
                sale.Address = FormatAddress(point.Name);
                // A price the owner set is kept. Only a blank price or the default "For Sale" text
                // is replaced by the price for that point type.
                if (string.IsNullOrWhiteSpace(sale.PriceText) || sale.PriceText == "For Sale") sale.PriceText = DefaultPropertyPrice(point.Name);
                sale.X = point.X; sale.Y = point.Y; sale.Z = point.Z;
                sale.ForwardX = point.ForwardX; sale.ForwardY = point.ForwardY; sale.ForwardZ = point.ForwardZ;
            }
            // Writes only on the owner account; other clients keep this rebuilt list in memory.
            SavePropertySales();
        }

        /// <summary>
        /// Store points cost $15,000, Warehouse points $20,000, and anything else, including houses
        /// and apartments, $10,000. The prefix check ignores case.
        /// </summary>
        private static string DefaultPropertyPrice(string pointName)
        {
            if ((pointName ?? string.Empty).StartsWith("Store", StringComparison.OrdinalIgnoreCase)) return "$15,000";
            if ((pointName ?? string.Empty).StartsWith("Warehouse", StringComparison.OrdinalIgnoreCase)) return "$20,000";
            return "$10,000";
        }

        /// <summary>
        /// A missing file leaves PropertySales empty, and EnsurePropertySaleRecords then builds it
        /// from the map points.
        /// </summary>
        private static void LoadPropertySales()
        {
            try
            {
                if (!File.Exists(PropertySalesPath))
                    return;
                List<PropertySaleRecord>? loaded = JsonSerializer.Deserialize<List<PropertySaleRecord>>(File.ReadAllText(PropertySalesPath), JsonOptions);
                // Entries without a key are dropped because every later lookup goes by Key.
                if (loaded != null)
                    PropertySales.AddRange(loaded.Where(sale => sale != null && !string.IsNullOrWhiteSpace(sale.Key)));
            }
            catch (Exception exception)
            {
                MelonLogger.Error($"Could not load Hood RP property sales: {exception}");
            }
        }

        /// <summary>
        /// Only the owner account keeps the saved copy of the sales; on any other client this does
        /// nothing.
        /// </summary>
        private static void SavePropertySales()
        {
            if (!IsOwnerAccount)
                return;
            try
            {
                // The null-forgiving operator holds because PropertySalesPath always has a
                // directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(PropertySalesPath)!);
                string tempPath = PropertySalesPath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(PropertySales, JsonOptions));
                // The full JSON goes to a temporary file first and then replaces the real file in
                // one move, so a failed write leaves the previous file in place.
                File.Move(tempPath, PropertySalesPath, true);
            }
            catch (Exception exception)
            {
                MelonLogger.Error($"Could not save Hood RP property sales: {exception}");
            }
        }

        /// <summary>
        /// Sends every sale to other clients; CanAdminister is checked here and again in
        /// SyncPropertySale.
        /// </summary>
        private static void SyncAllPropertySales()
        {
            if (!CanAdminister())
                return;
            foreach (PropertySaleRecord sale in PropertySales.ToArray())
                SyncPropertySale(sale);
        }

        /// <summary>
        /// Copies the record into a network message, applies it locally through the same path
        /// receivers use, then relays it reliably to every other client.
        /// </summary>
        private static void SyncPropertySale(PropertySaleRecord sale)
        {
            if (!CanAdminister())
                return;
            var data = new PropertySaleData
            {
                Key = sale.Key,
                MapName = sale.MapName,
                PointName = sale.PointName,
                Address = sale.Address,
                IsOwned = sale.IsOwned,
                BuyerPlatformId = sale.BuyerPlatformId,
                BuyerName = sale.BuyerName ?? string.Empty,
                PriceText = sale.PriceText ?? "For Sale",
                X = sale.X,
                Y = sale.Y,
                Z = sale.Z,
                ForwardX = sale.ForwardX,
                ForwardY = sale.ForwardY,
                ForwardZ = sale.ForwardZ
            };
            // Applying locally also refreshes the overview page on the owner, since the relay goes
            // only to other clients.
            ApplyPropertySaleUpdate(data);
            MessageRelay.RelayModule<HoodRPPropertySaleHandler, PropertySaleData>(data, new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
        }

        /// <summary>
        /// Entry point for relayed sale updates; messages with no key are dropped so they cannot
        /// create keyless records.
        /// </summary>
        internal static void ReceivePropertySale(PropertySaleData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.Key))
                return;
            ApplyPropertySaleUpdate(data);
        }

        /// <summary>
        /// Inserts or overwrites the sale with the matching key, ignoring case, then adds a map
        /// point for its position if none exists for that map and point name.
        /// </summary>
        private static void ApplyPropertySaleUpdate(PropertySaleData data)
        {
            PropertySaleRecord? sale = PropertySales.FirstOrDefault(item => string.Equals(item.Key, data.Key, StringComparison.OrdinalIgnoreCase));
            if (sale == null)
            {
                sale = new PropertySaleRecord();
                PropertySales.Add(sale);
            }
            sale.Key = data.Key;
            sale.MapName = data.MapName ?? string.Empty;
            sale.PointName = data.PointName ?? string.Empty;
            // Address falls back to the formatted point name only when the sender sent null.
            sale.Address = data.Address ?? FormatAddress(data.PointName);
            sale.IsOwned = data.IsOwned;
            sale.BuyerPlatformId = data.BuyerPlatformId;
            sale.BuyerName = data.BuyerName ?? string.Empty;
            sale.PriceText = data.PriceText ?? "For Sale";
            sale.X = data.X; sale.Y = data.Y; sale.Z = data.Z;
            sale.ForwardX = data.ForwardX; sale.ForwardY = data.ForwardY; sale.ForwardZ = data.ForwardZ;
            // A point added here exists only in memory on this client; nothing in this path saves
            // map-points.json.
            if (!MapPoints.Any(point => string.Equals(point.MapName, sale.MapName, StringComparison.OrdinalIgnoreCase) && string.Equals(point.Name, sale.PointName, StringComparison.OrdinalIgnoreCase)))
                MapPoints.Add(new MapPoint { MapName = sale.MapName, Name = sale.PointName, X = sale.X, Y = sale.Y, Z = sale.Z, ForwardX = sale.ForwardX, ForwardY = sale.ForwardY, ForwardZ = sale.ForwardZ });
            RefreshPropertyOverviewPage();
        }

        /// <summary>
        /// Filters the typed text the same way warrants are filtered but keeps up to 240
        /// characters. It relays the text to other clients and shows it locally. Blank or fully
        /// filtered text sends nothing.
        /// </summary>
        private static void SendAnnouncement()
        {
            if (!CanAdminister())
                return;
            // Take(240) runs before Trim, so leading spaces count toward the limit and the result
            // can be shorter than 240.
            string text = new string((_pendingAnnouncement ?? string.Empty)
                .Where(character => !char.IsControl(character) && character != '<' && character != '>')
                .Take(240).ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return;
            var announcement = new AnnouncementData { Text = text };
            MessageRelay.RelayModule<HoodRPAnnouncementHandler, AnnouncementData>(
                announcement,
                new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable));
            // The relay goes only to other clients, so the owner gets the notification through
            // this direct call.
            ReceiveAnnouncement(text);
            _pendingAnnouncement = string.Empty;
            // Rebuilding clears the announcement field, which reads _pendingAnnouncement and was
            // just emptied.
            RefreshPlayers();
        }

        /// <summary>
        /// Entry point for relayed announcements as well as the local echo.
        /// </summary>
        internal static void ReceiveAnnouncement(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            SendNotification("Server Announcement", text);
        }

        /// <summary>
        /// Uses the Fusion username when the player is known by small ID and has a name; otherwise
        /// falls back to "Player " and the platform ID.
        /// </summary>
        private static string GetPlayerName(PlayerID playerId)
        {
            if (NetworkPlayerManager.TryGetPlayer(playerId.SmallID, out NetworkPlayer? networkPlayer) &&
                networkPlayer != null &&
                !string.IsNullOrWhiteSpace(networkPlayer.Username))
                return networkPlayer.Username;

            return $"Player {playerId.PlatformID}";
        }

        /// <summary>
        /// Builds the licence, job, property and warrant subpages for one player. Every toggle and
        /// button captures this record, so each change goes to this player's data.
        /// </summary>
        private static void CreatePlayerSubPages(Page playerPage, PlayerRecord record)
        {
            // Collections read from JSON can be null; these assignments recreate them before the
            // pages read them.
            record.Licenses ??= new HashSet<string>(StringComparer.Ordinal);
            record.Jobs ??= new HashSet<string>(StringComparer.Ordinal);
            record.Properties ??= new HashSet<string>(StringComparer.Ordinal);
            record.Warrants ??= new List<string>();

            Page licensesPage = playerPage.CreatePage("Licenses", Color.white);
            foreach (string license in LicenseNames)
            {
                licensesPage.CreateBool(
                    license,
                    Color.white,
                    record.Licenses.Contains(license),
                    enabled => ChangeAssignment(record, record.Licenses, license, enabled));
            }

            Page jobsPage = playerPage.CreatePage("Jobs", Color.white);
            foreach (string job in JobNames)
            {
                jobsPage.CreateBool(
                    job,
                    Color.white,
                    record.Jobs.Contains(job),
                    enabled => ChangeAssignment(record, record.Jobs, job, enabled));
            }

            Page propertiesPage = playerPage.CreatePage("Properties", Color.white);
            foreach (string property in PropertyNames)
            {
                propertiesPage.CreateBool(
                    property,
                    Color.white,
                    record.Properties.Contains(property),
                    enabled => ChangeAssignment(record, record.Properties, property, enabled));
            }

            Page warrantsPage = playerPage.CreatePage("Warrants", Color.white);
            // The sanitized text goes into the shared pending field, not into the record, until
            // Add warrant is pressed.
            warrantsPage.CreateString("Warrant reason", Color.white, string.Empty, value => _pendingWarrantReason = SanitizeWarrant(value));
            warrantsPage.CreateFunction("Add warrant", Color.white, () =>
            {
                if (!CanAdminister() || string.IsNullOrWhiteSpace(_pendingWarrantReason))
                    return;
                string warrant = _pendingWarrantReason.Trim();
                // Duplicate reasons are ignored, but the field is still cleared and the pages
                // rebuilt.
                if (!record.Warrants.Contains(warrant))
                    record.Warrants.Add(warrant);
                _pendingWarrantReason = string.Empty;
                SaveRecords();
                SyncPlayer(record);
                RefreshPlayers();
            });

            // One Remove button per warrant, built from a copy so removals during the loop cannot
            // break it; each button removes its captured text.
            foreach (string warrant in record.Warrants.ToArray())
            {
                warrantsPage.CreateFunction("Remove: " + warrant, Color.white, () =>
                {
                    if (!CanAdminister()) return;
                    record.Warrants.Remove(warrant);
                    SaveRecords();
                    SyncPlayer(record);
                    RefreshPlayers();
                });
            }
        }

        /// <summary>
        /// Adds or removes one value in the given set. When nothing changes it returns without
        /// saving or syncing. A property change also updates the matching sale.
        /// </summary>
        private static void ChangeAssignment(PlayerRecord record, HashSet<string> set, string value, bool enabled)
        {
            if (!CanAdminister())
                return;
            // HashSet Add and Remove return false when the value was already present or absent,
            // which makes a repeated toggle a no-op.
            bool changed = enabled ? set.Add(value) : set.Remove(value);
            if (!changed)
                return;

            // Compares by reference, so the sale logic runs only when the set passed in is this
            // record's own Properties set.
            if (set == record.Properties)
            {
                PropertySaleRecord? sale = FindSaleForProperty(value);
                if (sale != null)
                {
                    sale.IsOwned = enabled;
                    sale.BuyerPlatformId = enabled ? record.PlatformId : 0;
                    sale.BuyerName = enabled ? record.LastKnownName : string.Empty;
                    SavePropertySales();
                    SyncPropertySale(sale);
                    RefreshPropertySalesPage();
                    RefreshPropertyOverviewPage();
                }
            }

            SaveRecords();
            SyncPlayer(record);
        }

        /// <summary>
        /// Removes control characters and angle brackets, keeps at most 120 characters, then trims;
        /// null or blank input gives an empty string.
        /// </summary>
        private static string SanitizeWarrant(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return new string(text
                .Where(character => !char.IsControl(character) && character != '<' && character != '>')
                .Take(120)
                .ToArray())
                .Trim();
        }

        /// <summary>
        /// All three must hold: admin pages shown, local account is the owner, and this client
        /// hosts the Fusion lobby.
        /// </summary>
        private static bool CanAdminister()
        {
            return _adminPagesVisible && IsOwnerAccount && IsFusionHost;
        }

        /// <summary>
        /// Looks up a record by platform ID, or adds a new one with the given name; the new record
        /// is saved only when the caller saves.
        /// </summary>
        private static PlayerRecord GetOrCreateRecord(ulong platformId, string playerName)
        {
            PlayerRecord? record = Records.FirstOrDefault(item => item.PlatformId == platformId);

            if (record != null)
                return record;

            record = new PlayerRecord
            {
                PlatformId = platformId,
                LastKnownName = playerName
            };
            Records.Add(record);
            return record;
        }

        /// <summary>
        /// Sends a profile for every stored record; records for players not in the lobby are
        /// skipped inside SyncPlayer.
        /// </summary>
        private static void SyncAllPlayers()
        {
            if (!CanAdminister())
                return;
            foreach (PlayerRecord record in Records.ToArray())
                SyncPlayer(record);
        }

        /// <summary>
        /// Sends one player's profile only to that player, using the small ID Fusion assigned them;
        /// nothing is sent if they are not connected.
        /// </summary>
        private static void SyncPlayer(PlayerRecord record)
        {
            if (!CanAdminister())
                return;

            // Returns early for players who are not in the current lobby, so their changes reach
            // them only on a later resync.
            PlayerID? targetId = PlayerIDManager.GetPlayerID(record.PlatformId);
            if (targetId == null || targetId.PlatformID == 0)
                return;

            var profile = new ProfileData
            {
                TargetPlatformId = record.PlatformId,
                DisplayName = record.LastKnownName ?? string.Empty,
                Jobs = record.Jobs.ToArray(),
                Licenses = record.Licenses.ToArray(),
                Warrants = record.Warrants.ToArray(),
                Properties = record.Properties.ToArray()
            };
            // Routed to one small ID, not to all clients, so other players never receive this
            // player's record.
            MessageRelay.RelayModule<HoodRPProfileHandler, ProfileData>(
                profile,
                new MessageRoute(targetId.SmallID, NetworkChannel.Reliable));
            MelonLogger.Msg($"Hood RP sent the profile update to {record.LastKnownName}.");

            // The owner is also a Fusion client, so do not rely solely on the
            // network echo. Apply the same profile immediately as well.
            if (record.PlatformId == OwnerSteamId)
                ReceiveProfile(profile);
        }

        /// <summary>
        /// Accepts only profiles addressed to the local platform ID and replaces the stored
        /// profile. It rebuilds the personal pages, then notifies about entries that were not in
        /// the previous profile.
        /// </summary>
        internal static void ReceiveProfile(ProfileData profile)
        {
            if (profile == null || profile.TargetPlatformId != PlayerIDManager.LocalPlatformID)
                return;

            ProfileData? previous = _receivedProfile;

            _receivedProfile = profile;
            RefreshPersonalPages();

            // The first profile after start-up gives no notifications, so a joining player is not
            // flooded with their whole existing record.
            if (previous == null)
                return;
            // Except gives only additions; removed jobs, licences, warrants or properties raise no
            // notification.
            foreach (string job in profile.Jobs.Except(previous.Jobs))
                SendNotification("New job", job);
            foreach (string license in profile.Licenses.Except(previous.Licenses))
                SendNotification("New license", license);
            foreach (string warrant in profile.Warrants.Except(previous.Warrants))
                SendNotification("Arrest warrant", warrant);
            foreach (string property in profile.Properties.Except(previous.Properties))
                SendNotification("New property", property);
        }

        /// <summary>
        /// Rebuilds the four personal pages from the last received profile, or as empty before any
        /// profile arrives. It returns early until Initialize has created the pages.
        /// </summary>
        private static void RefreshPersonalPages()
        {
            if (_personalJobsPage == null)
                return;

            _personalJobsPage.RemoveAll();
            _personalJobsPage.CreateFunction("Go ask owner for a job", Color.white, () => { });
            foreach (string job in _receivedProfile?.Jobs ?? Array.Empty<string>())
                _personalJobsPage.CreateFunction(job, Color.white, () => { });

            _personalLicensesPage.RemoveAll();
            foreach (string license in _receivedProfile?.Licenses ?? Array.Empty<string>())
                _personalLicensesPage.CreateFunction(license, Color.white, () => { });

            _personalWarrantsPage.RemoveAll();
            string[] warrants = _receivedProfile?.Warrants ?? Array.Empty<string>();
            if (warrants.Length == 0)
                _personalWarrantsPage.CreateFunction("No active warrants", Color.white, () => { });
            foreach (string warrant in warrants)
                _personalWarrantsPage.CreateFunction(warrant, Color.white, () => { });

            _personalPropertiesPage.RemoveAll();
            string[] properties = _receivedProfile?.Properties ?? Array.Empty<string>();
            if (properties.Length == 0)
                _personalPropertiesPage.CreateFunction("No properties assigned", Color.white, () => { });
            foreach (string property in properties)
                _personalPropertiesPage.CreateFunction(property, Color.white, () => { });
        }

        /// <summary>
        /// Shows a five-second information popup; any exception from the notifier is logged as a
        /// warning and not passed on.
        /// </summary>
        private static void SendNotification(string title, string message)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = title,
                    Message = message,
                    ShowTitleOnPopup = true,
                    PopupLength = 5f,
                    Type = BoneLib.Notifications.NotificationType.Information
                });
            }
            catch (Exception exception)
            {
                MelonLogger.Warning($"Could not show Hood RP notification: {exception.Message}");
            }
        }

        private static string SavePath
        {
            get
            {
                return Path.Combine(MelonEnvironment.UserDataDirectory, "HoodRP", "players.json");
            }
        }

        /// <summary>
        /// A missing file leaves Records empty; entries with platform ID 0 are dropped while
        /// loading.
        /// </summary>
        private static void LoadRecords()
        {
            try
            {
                if (!File.Exists(SavePath))
                    return;

                List<PlayerRecord>? loaded = JsonSerializer.Deserialize<List<PlayerRecord>>(File.ReadAllText(SavePath), JsonOptions);
                if (loaded != null)
                    Records.AddRange(loaded.Where(record => record != null && record.PlatformId != 0));
            }
            catch (Exception exception)
            {
                MelonLogger.Error($"Could not load Hood RP player records: {exception}");
            }
        }

        /// <summary>
        /// Same write-then-move pattern as SavePropertySales, and likewise only on the owner
        /// account.
        /// </summary>
        private static void SaveRecords()
        {
            if (!IsOwnerAccount)
                return;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
                string tempPath = SavePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(Records, JsonOptions));
                File.Move(tempPath, SavePath, true);
            }
            catch (Exception exception)
            {
                MelonLogger.Error($"Could not save Hood RP player records: {exception}");
            }
        }
    }
}
