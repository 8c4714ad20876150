/*
 * Each icon is a const string copied from MudBlazor's Material set, so it can be used wherever C#
 * requires a constant, such as attribute arguments.
 */
using MudBlazor;

namespace belvaTo.Admin.Shared;

/// <summary>The icons the admin pages name, as MudBlazor's Material set draws them.</summary>
public static class IconData
{
    public const string Campaign = Icons.Material.Filled.Campaign;
    public const string Send = Icons.Material.Filled.Send;
    public const string Refresh = Icons.Material.Filled.Refresh;
    public const string PriorityHigh = Icons.Material.Filled.PriorityHigh;
    public const string Star = Icons.Material.Filled.Star;
    /// <summary>
    /// This one and DeleteOutline use the Outlined style; the five above use Filled.
    /// </summary>
    public const string ChatBubbleOutline = Icons.Material.Outlined.ChatBubbleOutline;
    public const string DeleteOutline = Icons.Material.Outlined.DeleteOutline;
}
