/*
 * Reports a confirmed message of the day with its collective and text.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);
