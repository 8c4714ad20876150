/*
 * Lists the five styles a POS toast can take, Default through Danger.
 */
namespace belvaTo.POS.Hybrid.Shared.Pos;

public enum PosToastKind { Default, Success, Info, Warning, Danger }
