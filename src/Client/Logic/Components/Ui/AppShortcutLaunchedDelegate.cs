/*
 * Reports an opened app shortcut: its URI, source and whether it is known.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool isKnown);
