/*
 * Immutable JSON-mapped pair of id and address with value equality, so two brokers with the same
 * id and address compare and hash alike.
 */
using System;
using System.Text.Json.Serialization;


namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        [JsonPropertyName("id")] public string Id { get; }
        [JsonPropertyName("address")] public string Address { get; }


        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }


        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }


        private bool Equals(ConnectionBroker other)
        {
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }


        public override bool Equals(object obj)
        {
            // Any object that is not a ConnectionBroker, null included, is unequal; otherwise the
            // boxed value is unboxed and compared.
            if (!(obj is ConnectionBroker))
            {
                return false;
            }

            return Equals((ConnectionBroker) obj);
        }


        /// <summary>
        /// Combines Address and then Id using the 397 multiplier; null strings count as 0, and
        /// unchecked lets the product wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Address != null ? Address.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }


        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }


        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
