/*
 * Names which start page is meant and where its setting comes from.
 */
namespace Belrivel.Boost;

internal enum StartPageKind { Homepage, StartupPage, NewTab, Search }
internal enum StartPageSource { Settings, Policy }
