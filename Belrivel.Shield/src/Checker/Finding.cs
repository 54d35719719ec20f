/*
 * A reason text with its integer weight and an optional key.
 */
namespace Belrivel.Shield.Checker;

internal sealed record Finding(int Weight, string Reason, string Key = "");
