using System.Reflection;
using System.Text.Json;
using bonelab_template;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using MelonLoader;
using Xunit;
using static bonelab_template.HoodRPMenu;

namespace HoodRP.Tests;

// The mod's state is static and starts once a process, so every test shares this one started mod.
public sealed class ModFixture : IDisposable
{
    public const ulong GuestId = 76561198000001234UL;
    public readonly string Folder = Directory.CreateTempSubdirectory("hoodrp-").FullName;
    public readonly StringWriter Output = new();
    public readonly MelonMod Mod;
    public readonly Lobby OwnerLobby;
    public readonly Lobby Guest;

    public ModFixture()
    {
        Directory.SetCurrentDirectory(Folder);
        string data = Directory.CreateDirectory(Path.Combine("UserData", "HoodRP")).FullName;
        File.WriteAllText(Path.Combine(data, "players.json"),
            $$"""[{"PlatformId":{{GuestId}},"LastKnownName":"Guest","Jobs":["Police"],"Properties":["House 2"]}]""");
        File.WriteAllText(Path.Combine(data, "map-points.json"), """[{"MapName":"HOOD.CORNER","Name":"Store4"}]""");
        File.WriteAllText(Path.Combine(data, "property-sales.json"), "{ broken");
        Console.SetOut(Output);
        PlayerIDManager.LocalPlatformID = OwnerSteamId;
        Type main = typeof(HoodRPMenu).Assembly.GetCustomAttribute<MelonInfoAttribute>()!.SystemType;
        Mod = (MelonMod)Activator.CreateInstance(main)!;
        Mod.OnEarlyInitializeMelon();
        Mod.OnInitializeMelon();
        Mod.OnLateInitializeMelon();
        OwnerLobby = new Lobby(Path.Combine(Folder, "lobby"), OwnerSteamId, "Owner");
        Guest = new Lobby(Path.Combine(Folder, "lobby"), GuestId, "Guest");
    }

    public void Frame()
    {
        NetworkLayerManager.Layer?.Poll();
        Mod.OnUpdate();
        Mod.OnFixedUpdate();
        Mod.OnLateUpdate();
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(Folder, true);
    }
}

public sealed class HoodRPTests : IClassFixture<ModFixture>
{
    private const string Players = "Players (Admin)";
    private const string GuestPage = "Guest (1234)";
    private static readonly string SalesPath = Path.Combine("UserData", "HoodRP", "property-sales.json");
    private readonly ModFixture _mod;

    // Each test starts as the owner hosting the lobby, with the guest's messages taken.
    public HoodRPTests(ModFixture mod)
    {
        _mod = mod;
        PlayerIDManager.LocalPlatformID = OwnerSteamId;
        NetworkLayerManager.Layer = mod.OwnerLobby;
        mod.Frame();
        mod.Guest.Take();
    }

    private static Page Open(params string[] path) =>
        path.Aggregate(Page.Root, (page, name) => Get<Page>(page, name));

    private static T Get<T>(Page page, string name) where T : Element =>
        (T)page.Elements.Single(element => element.Name == name);

    private static string[] Names(Page page) => page.Elements.Select(element => element.Name).ToArray();

    private static List<TData> Received<THandler, TData>(List<ReceivedMessage> messages) where TData : INetSerializable, new() =>
        messages.Where(message => message.Handler == typeof(THandler).FullName).Select(message => message.ReadData<TData>()).ToList();

    private static JsonElement Sale(string address) =>
        JsonDocument.Parse(File.ReadAllText(SalesPath)).RootElement.EnumerateArray()
            .Single(sale => sale.GetProperty("Address").GetString() == address);

    [Fact]
    public void StartShowsThePersonalPages()
    {
        Assert.Equal(new[] { "Jobs", "Licenses", "Arrest Warrants", "Properties" }, Names(Open("HoodRP")).Take(4));
        Assert.Equal("Go ask owner for a job", Names(Open("HoodRP", "Jobs"))[0]);
        Assert.Equal(new[] { "No active warrants" }, Names(Open("HoodRP", "Arrest Warrants")));
        Assert.Equal(new[] { "No properties assigned" }, Names(Open("HoodRP", "Properties")));
    }

    [Fact]
    public void FilesAreReadAtStartAndABrokenOneIsLogged()
    {
        Assert.Contains("Could not load Hood RP property sales", _mod.Output.ToString());
        // The 17 Hood Corner properties and the point from map-points.json, at their default prices.
        Assert.Equal(18, JsonDocument.Parse(File.ReadAllText(SalesPath)).RootElement.GetArrayLength());
        Assert.Equal("$10,000", Sale("Apartment 1").GetProperty("PriceText").GetString());
        Assert.Equal("$15,000", Sale("Store 4").GetProperty("PriceText").GetString());
        Assert.Equal("$20,000", Sale("Warehouse 1").GetProperty("PriceText").GetString());
        // players.json gave the guest House 2 and the Police job.
        Assert.Equal("Guest", Sale("House 2").GetProperty("BuyerName").GetString());
        Assert.True(Get<ValueElement<bool>>(Open("HoodRP", Players, GuestPage, "Jobs"), "Police").Value);
    }

    [Fact]
    public void AdminPagesFollowTheLobby()
    {
        Assert.Contains(Players, Names(Open("HoodRP")));
        string folder = Path.Combine(_mod.Folder, "other-lobby");
        var host = new Lobby(folder, 76561198000005678UL, "Host");
        NetworkLayerManager.Layer = new Lobby(folder, OwnerSteamId, "Owner");
        _mod.Frame();
        Assert.Equal(new[] { "Host a Fusion lobby to manage records" }, Names(Open("HoodRP", Players)));
        NetworkLayerManager.Layer.Leave();
        _mod.Frame();
        Assert.DoesNotContain(Players, Names(Open("HoodRP")));
        host.Leave();
    }

    [Fact]
    public void PlayerTogglesSaveAndSendTheProfile()
    {
        Get<ValueElement<bool>>(Open("HoodRP", Players, GuestPage, "Jobs"), "Taxi Driver").Set(true);
        Get<ValueElement<bool>>(Open("HoodRP", Players, GuestPage, "Licenses"), "Driving").Set(true);
        Get<ValueElement<bool>>(Open("HoodRP", Players, GuestPage, "Properties"), "Warehouse 3").Set(true);
        List<ReceivedMessage> messages = _mod.Guest.Take();
        ProfileData profile = Received<HoodRPProfileHandler, ProfileData>(messages).Last();
        Assert.Equal(ModFixture.GuestId, profile.TargetPlatformId);
        Assert.Equal(new[] { "Police", "Taxi Driver" }, profile.Jobs.OrderBy(job => job));
        Assert.Equal(new[] { "Driving" }, profile.Licenses);
        Assert.Contains("Warehouse 3", profile.Properties);
        Assert.Contains("Taxi Driver", File.ReadAllText(Path.Combine("UserData", "HoodRP", "players.json")));
        Assert.Equal(ModFixture.GuestId, Sale("Warehouse 3").GetProperty("BuyerPlatformId").GetUInt64());
        Assert.Contains(Received<HoodRPPropertySaleHandler, PropertySaleData>(messages), sale => sale.Address == "Warehouse 3" && sale.IsOwned);

        Get<ValueElement<bool>>(Open("HoodRP", Players, GuestPage, "Properties"), "Warehouse 3").Set(false);
        Assert.False(Sale("Warehouse 3").GetProperty("IsOwned").GetBoolean());
    }

    [Fact]
    public void WarrantsAreCleanedAddedAndRemoved()
    {
        Page warrants = Open("HoodRP", Players, GuestPage, "Warrants");
        Get<ValueElement<string>>(warrants, "Warrant reason").Set("<>\t ");
        Get<FunctionElement>(warrants, "Add warrant").Press();
        Assert.Empty(_mod.Guest.Take());

        Get<ValueElement<string>>(warrants, "Warrant reason").Set("<b>Armed\trobbery</b> " + new string('x', 200));
        Get<FunctionElement>(warrants, "Add warrant").Press();
        string warrant = "bArmedrobbery/b " + new string('x', 104);
        Assert.Equal(new[] { warrant }, Received<HoodRPProfileHandler, ProfileData>(_mod.Guest.Take()).Last().Warrants);

        Get<FunctionElement>(Open("HoodRP", Players, GuestPage, "Warrants"), "Remove: " + warrant).Press();
        Assert.Empty(Received<HoodRPProfileHandler, ProfileData>(_mod.Guest.Take()).Last().Warrants);
    }

    [Fact]
    public void AnnouncementReachesEveryClientAndTheOwner()
    {
        Page page = Open("HoodRP", Players, "Server Announcement");
        Get<ValueElement<string>>(page, "Announcement text").Set(" \n<>");
        Get<FunctionElement>(page, "Send to server").Press();
        Assert.Empty(_mod.Guest.Take());

        Get<ValueElement<string>>(page, "Announcement text").Set("Meeting\r\n at <noon> " + new string('!', 300));
        Get<FunctionElement>(page, "Send to server").Press();
        string text = "Meeting at noon " + new string('!', 224);
        Assert.Equal(text, Received<HoodRPAnnouncementHandler, AnnouncementData>(_mod.Guest.Take()).Single().Text);
        Assert.Contains("[Notification] Server Announcement: " + text, _mod.Output.ToString());
    }

    [Fact]
    public void PropertySalePagesSaveAndSendToEveryClient()
    {
        Get<ValueElement<bool>>(Open("HoodRP", "Property Sales (Admin)", "Store 1"), "Owned").Set(true);
        Get<ValueElement<string>>(Open("HoodRP", "Property Sales (Admin)", "Store 1"), "Buyer name").Set("Ann <Lee>");
        Assert.Equal("Ann Lee", Sale("Store 1").GetProperty("BuyerName").GetString());
        Assert.Contains(Received<HoodRPPropertySaleHandler, PropertySaleData>(_mod.Guest.Take()),
            sale => sale.Address == "Store 1" && sale.IsOwned && sale.BuyerName == "Ann Lee");

        Get<ValueElement<bool>>(Open("HoodRP", "Property Sales (Admin)", "Store 1"), "Owned").Set(false);
        Assert.Equal(string.Empty, Sale("Store 1").GetProperty("BuyerName").GetString());
        Assert.Contains(Received<HoodRPPropertySaleHandler, PropertySaleData>(_mod.Guest.Take()),
            sale => sale.Address == "Store 1" && !sale.IsOwned && sale.BuyerName == string.Empty);
    }

    [Fact]
    public void OverviewListsTakenAndUnownedProperties()
    {
        Page overview = Open("HoodRP", "Property Overview (Owner)");
        Page taken = (Page)overview.Elements[0];
        Page unowned = (Page)overview.Elements[1];
        Assert.Equal($"Taken ({taken.Elements.Count})", taken.Name);
        Assert.Contains("House 2 — Guest", Names(taken));
        Assert.Equal($"Unowned ({unowned.Elements.Count})", unowned.Name);
        Assert.Contains("House 1", Names(unowned));
        Assert.Equal(18, taken.Elements.Count + unowned.Elements.Count);
    }

    [Fact]
    public void RosterChangeSendsProfilesAndSales()
    {
        var newcomer = new Lobby(Path.Combine(_mod.Folder, "lobby"), 76561198000009999UL, "Newcomer");
        var messages = new List<ReceivedMessage>();
        for (int frame = 0; frame < 40 && messages.Count == 0; frame++)
        {
            Thread.Sleep(100);
            _mod.Frame();
            messages.AddRange(_mod.Guest.Take());
        }
        newcomer.Leave();
        Assert.Contains(Received<HoodRPProfileHandler, ProfileData>(messages), profile => profile.TargetPlatformId == ModFixture.GuestId);
        Assert.Equal(18, Received<HoodRPPropertySaleHandler, PropertySaleData>(messages).Count);
    }

    [Fact]
    public void ClientShowsWhatTheHostSends()
    {
        string folder = Path.Combine(_mod.Folder, "guest-lobby");
        var host = new Lobby(folder, 76561198000005678UL, "Host");
        PlayerIDManager.LocalPlatformID = ModFixture.GuestId;
        NetworkLayerManager.Layer = new Lobby(folder, ModFixture.GuestId, "Guest");
        host.Poll();
        var route = new MessageRoute(RelayType.ToOtherClients, NetworkChannel.Reliable);
        host.Send(typeof(HoodRPProfileHandler), new ProfileData { TargetPlatformId = ModFixture.GuestId, Jobs = new[] { "Police" } }, route);
        _mod.Frame();
        Assert.DoesNotContain(Players, Names(Open("HoodRP")));

        int seen = _mod.Output.ToString().Length;
        host.Send(typeof(HoodRPProfileHandler), new ProfileData
        {
            TargetPlatformId = ModFixture.GuestId,
            Jobs = new[] { "Police", "Taxi Driver" },
            Licenses = new[] { "Driving" },
            Warrants = new[] { "Speeding" },
            Properties = new[] { "House 8" }
        }, route);
        host.Send(typeof(HoodRPAnnouncementHandler), new AnnouncementData { Text = "Hello" }, route);
        host.Send(typeof(HoodRPPropertySaleHandler), new PropertySaleData
        {
            Key = "HOOD.CORNER/House8", MapName = "HOOD.CORNER", PointName = "House8", Address = "House 8", IsOwned = true, BuyerName = "Remote Buyer"
        }, route);
        _mod.Frame();
        string shown = _mod.Output.ToString()[seen..];
        foreach (string notification in new[] { "New job: Taxi Driver", "New license: Driving", "Arrest warrant: Speeding", "New property: House 8", "Server Announcement: Hello" })
            Assert.Contains("[Notification] " + notification, shown);
        Assert.DoesNotContain("Police", shown);
        Assert.Equal(new[] { "Go ask owner for a job", "Police", "Taxi Driver" }, Names(Open("HoodRP", "Jobs")));
        Assert.Equal(new[] { "Speeding" }, Names(Open("HoodRP", "Arrest Warrants")));
        NetworkLayerManager.Layer.Leave();
        host.Leave();

        // The sale it received stands in the list that the owner's overview shows.
        PlayerIDManager.LocalPlatformID = OwnerSteamId;
        NetworkLayerManager.Layer = _mod.OwnerLobby;
        _mod.Frame();
        Assert.Contains("House 8 — Remote Buyer", Names((Page)Open("HoodRP", "Property Overview (Owner)").Elements[0]));
    }
}
