/*
 * Unit tests of device code that runs without the cloud: the SQLCipher-backed local database, the
 * policy that decides when queued changes may be uploaded, and the cart's totals. Each test builds
 * only what its piece needs: a temporary database file, a fake network monitor, or a cart with the
 * global PosLocale set.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Sync;

namespace belvaTo.Tests.Shared;

/// <summary>The device-side rules the apps rest on: the encrypted database, the upload policy, the cart's sums.</summary>
public sealed class DeviceRulesTests
{
    [Fact]
    public async Task The_database_is_encrypted_and_a_file_its_key_cannot_read_is_set_aside()
    {
        // The MAUI platform and the SQLCipher provider are set up before any database is opened.
        MauiHost.InstallPlatform();
        EncryptedDatabase.UseProvider(new SQLitePCL.SQLite3Provider_e_sqlcipher());
        // A unique file in the temp folder keeps runs apart.
        var path = Path.Combine(Path.GetTempPath(), $"enc-{Guid.NewGuid():N}.db3");
        // The third argument receives log messages; this first open ignores them.
        var db = EncryptedDatabase.Open(path, "key-one", _ => { });
        await db.CreateTableAsync<belvaTo.Shared.Models.Offline.LocalCategory>();
        await db.InsertAsync(new belvaTo.Shared.Models.Offline.LocalCategory { Id = "c1", Name = "Bakery" });
        await db.CloseAsync();
        // A plain SQLite file starts with the 15 ASCII bytes "SQLite format 3"; an encrypted file
        // must not.
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15));

        var log = new List<string>();
        // Opening with the wrong key must log once, move the old file aside under its name plus
        // ".unreadable-" and a suffix, and return a fresh database at the same path.
        var reopened = EncryptedDatabase.Open(path, "key-two", log.Add);

        Assert.Single(log);
        Assert.Single(Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(path) + ".unreadable-*"));
        // An empty sqlite_master means the new database has no tables.
        Assert.Equal(0, await reopened.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master"));
    }

    /// <summary>
    /// A fake network monitor: no internet maps to Offline, metered to Cellular, anything else to
    /// Wifi3. Refresh raises Changed with the current kind.
    /// </summary>
    private sealed class Network(bool internet, bool metered) : INetworkMonitor
    {
        public NetworkKind Kind => !internet ? NetworkKind.Offline : metered ? NetworkKind.Cellular : NetworkKind.Wifi3;
        public bool IsMetered => metered;
        public bool HasInternet => internet;
        public event Action<NetworkKind>? Changed;
        public void Refresh() => Changed?.Invoke(Kind);
    }

    [Fact]
    public async Task Uploads_wait_for_a_network_and_ask_before_using_mobile_data()
    {
        // The argument is the number of pending changes. Offline refuses even with 5 waiting, and
        // unmetered internet allows an upload even with 0.
        Assert.False(await new CloudSyncPolicy(new Network(false, false)).MayUploadNowAsync(5));
        Assert.True(await new CloudSyncPolicy(new Network(true, false)).MayUploadNowAsync(0));

        var mobile = new CloudSyncPolicy(new Network(true, true));
        // On metered data, with no ConsentRequested handler there is nobody to agree, so the
        // policy refuses whatever the count.
        Assert.False(await mobile.MayUploadNowAsync(3));
        Assert.False(await mobile.MayUploadNowAsync(0));
        var asked = 0;
        var answer = CloudSyncDecision.Decline;
        // The handler counts each question and answers through the request's Decision task source.
        mobile.ConsentRequested += req => { asked++; req.Decision.SetResult(answer); return Task.CompletedTask; };
        Assert.False(await mobile.MayUploadNowAsync(3));
        answer = CloudSyncDecision.AlwaysToday;
        // AlwaysToday is remembered: the next call returns true without asking, so asked ends at
        // 2, one decline and one agreement.
        Assert.True(await mobile.MayUploadNowAsync(3));
        Assert.True(await mobile.MayUploadNowAsync(3));
        Assert.Equal(2, asked);
    }

    [Fact]
    public void The_cart_adds_up_with_tax_inside_the_prices()
    {
        // PosLocale.Current is global; it sets a 15% tax that is included in the prices.
        PosLocale.Current = new ShopLocaleDto { TaxRegistered = true, TaxRate = 15 };
        var cart = new CartState();
        cart.AddProduct(new ProductDto { Id = "p1", Name = "Milk", Price = 23m }, 2);
        // Adding the same product again merges into one line: 2 + 1 = 3 units at R23, a subtotal
        // of 69.
        cart.AddProduct(new ProductDto { Id = "p1", Name = "Milk", Price = 23m });
        // The discount counts per unit: 500 × 3 = 1500 exceeds 69, and the test expects the total
        // to stop at 0 rather than go negative.
        cart.ApplyDiscount("p1", 500m);

        Assert.Equal(3, cart.ItemCount);
        Assert.Equal(69m, cart.Subtotal);
        Assert.Equal(0m, cart.Total);
        cart.ApplyDiscount("p1", 3m);
        // 3 off each of the 3 units: 69 − 9 = 60.
        Assert.Equal(60m, cart.Total);
        // Tax included in the price: 60 × 15 / 115 = 7.826…, rounded to 7.83.
        Assert.Equal(7.83m, cart.TaxAmount);

        // With keep: true the back-dated sale date survives Clear; set without it, Clear resets it
        // to null.
        cart.SetPaperSaleDate(DateTime.Today.AddDays(-2), keep: true);
        cart.Clear();
        Assert.True(cart.IsEmpty);
        Assert.Equal(DateTime.Today.AddDays(-2), cart.PaperSaleDate);
        cart.SetPaperSaleDate(DateTime.Today.AddDays(-1));
        cart.Clear();
        Assert.Null(cart.PaperSaleDate);
    }
}
