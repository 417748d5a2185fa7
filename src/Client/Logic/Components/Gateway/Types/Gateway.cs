/*
 * Immutable JSON-mapped gateway entry (id, address, protocol, weight) with value equality over all
 * four members, so equal entries also hash alike.
 */
using System;
using System.Text.Json.Serialization;


namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        [JsonPropertyName("id")] public string Id { get; }
        [JsonPropertyName("address")] public string Address { get; }
        [JsonPropertyName("protocol")] public string Protocol { get; }
        [JsonPropertyName("weight")] public int Weight { get; }


        /// <summary>
        /// Because the properties have no setters, System.Text.Json fills them by matching these
        /// parameter names to the properties when deserializing.
        /// </summary>
        [JsonConstructor]
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }


        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }


        /// <summary>
        /// Strings use the ordinal string.Equals, under which two nulls are equal.
        /// </summary>
        private bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) &&
                   string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }


        public override bool Equals(object obj)
        {
            if (!(obj is Gateway))
            {
                return false;
            }

            return Equals((Gateway) obj);
        }


        public override int GetHashCode()
        {
            unchecked
            {
                // Folds Protocol, Address and Id into Weight using the 397 multiplier; for
                // example, Weight 2 with all strings null gives 2*397^3 = 125,141,546.
                int hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }


        /// <summary>
        /// == and != use the same member-by-member comparison as Equals.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }


        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
