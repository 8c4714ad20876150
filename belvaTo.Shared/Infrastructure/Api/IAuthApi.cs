using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Sign-in, tokens, the shop's locale and password-help requests.</summary>
public interface IAuthApi
{
    [Post("/api/auth/login")]
    Task<ApiResponse<LoginResponse>> LoginAsync([Body] LoginRequest request);

    [Post("/api/auth/pin-login")]
    Task<ApiResponse<LoginResponse>> PinLoginAsync([Body] PinLoginRequest request);

    [Post("/api/auth/refresh")]
    Task<ApiResponse<LoginResponse>> RefreshAsync([Body] RefreshTokenRequest request);

    [Post("/api/auth/logout")]
    Task<ApiResponse<bool>> LogoutAsync([Body] RefreshTokenRequest request);

    /// <summary>The signed-in shop's country, currency and tax settings.</summary>
    [Get("/api/auth/locale")]
    Task<ApiResponse<ShopLocaleDto>> GetLocaleAsync();

    /// <summary>Open "help me sign in" requests for a shop.</summary>
    [Get("/api/auth/password-help")]
    Task<ApiResponse<List<PasswordHelpRequestDto>>> GetPasswordHelpAsync([Query] string shopId);

    [Post("/api/auth/verify-manager-pin")]
    Task<ApiResponse<ManagerAuthResult>> VerifyManagerPinAsync([Body] VerifyManagerPinRequest request);

    [Post("/api/auth/password-help")]
    Task<ApiResponse<bool>> AskPasswordHelpAsync([Body] PasswordHelpAskRequest request);
}
