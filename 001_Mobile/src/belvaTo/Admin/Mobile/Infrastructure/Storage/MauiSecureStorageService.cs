using belvaTo.Shared.Infrastructure;

namespace belvaTo.Admin.Mobile.Infrastructure.Storage;

/// <summary>The admin app's private store: the till's adapter over the secure store.</summary>
public sealed class MauiSecureStorageService(ResilientSecureStore store) : belvaTo.POS.Hybrid.Infrastructure.Storage.MauiSecureStorageService(store);
