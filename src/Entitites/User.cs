/*
 * Holds one access-server user with credentials, groups and zones as small nested records;
 * equality compares the whole serialized object, while the hash uses only Id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DORTEFEN.Entitites
{
    /// <summary>
    /// A user of the access server. Two users are equal when all their data is, so a refresh can
    /// tell a changed user.
    /// </summary>
    public class User
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string AvatarUrl { get; set; }
        public string MobileKey { get; set; }
        public NamedItem Company { get; set; }
        public UserRight Right { get; set; }
        public List<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
        public List<Card> Cards { get; set; } = new List<Card>();
        public List<Code> Codes { get; set; } = new List<Code>();
        public List<NamedItem> Groups { get; set; } = new List<NamedItem>();
        public List<NamedItem> Zones { get; set; } = new List<NamedItem>();
        public List<string> LicensePlates { get; set; } = new List<string>();

        /// <summary>
        /// Compares the two users' JSON text, so every property and every list element counts, in
        /// order: the same two cards listed the other way round make two users unequal, as does a
        /// null list against an empty one.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is User other && JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(other);
        }

        public override int GetHashCode()
        {
            // Id is part of the serialized text, so two users that are equal always share an Id
            // and so this hash.
            return Id.GetHashCode();
        }

        public class NamedItem
        {
            public string Name { get; set; }
        }

        public class UserRight
        {
            public bool IsAdmin { get; set; }
        }

        public class PhoneNumber
        {
            public string Number { get; set; }
        }

        public class Card
        {
            public string Identification { get; set; }
        }

        public class Code
        {
            public string SwitchCode { get; set; }
        }
    }
}
