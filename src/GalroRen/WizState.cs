/*
 * Plain data types used across the driver: a light's normalised state, a discovery hit pairing an
 * address with a MAC, and an exception type carrying only a message.
 */
using System;

namespace GalroRen
{
    // Normalised light state.
    internal sealed class WizState
    {
        public bool On;
        public int Dimming = 100;   // 10..100, percent
        public int Temp;            // kelvin
        public bool HasRgb;
        public int R, G, B;         // 0..255
        public int SceneId;
        public int Rssi;
        public string Mac = "";
        /// <summary>
        /// MemberwiseClone makes a shallow copy of every field.
        /// </summary>
        public WizState Clone() { return (WizState)MemberwiseClone(); }
    }

    // A light found by discovery.
    internal sealed class WizFound
    {
        public string Ip;
        public string Mac;
    }

    internal sealed class WizException : Exception
    {
        public WizException(string message) : base(message) { }
    }
}
