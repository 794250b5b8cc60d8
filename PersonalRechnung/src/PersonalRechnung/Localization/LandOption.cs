/*
 * Record pairing a country ISO code with its display name.
 */
using System.Resources;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Localization;

public sealed record LandOption(string Iso, string Name);
