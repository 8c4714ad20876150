/*
 * Declares an empty class with no members, state or behaviour.
 */
namespace belvaTo.Admin.Hybrid.Infrastructure.Http;

public class AdminAuthHandlerMarker { }
