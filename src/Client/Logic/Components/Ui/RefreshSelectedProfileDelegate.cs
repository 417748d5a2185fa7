/*
 * Callback that refreshes the selected profile and reports the outcome as a bool.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate bool RefreshSelectedProfileDelegate();
