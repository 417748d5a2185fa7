/*
 * Signals that a requested client app ID cannot be found in the store. It carries only a message.
 */
using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions
{
    public class MissingIdException : Exception
    {
        public MissingIdException(string message) : base(message)
        {
        }
    }
}
