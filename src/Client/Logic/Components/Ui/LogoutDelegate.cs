/*
 * Logout notice: whether stored credentials go too, and the error to show.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);
