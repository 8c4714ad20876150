namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

/// <summary>Where a guest is in the order kiosk: the menu, suggestions, their details, the review, paying, then tracking the order.</summary>
public enum Step { Menu, Upsell, Info, Review, Payment, Tracker }
