using System;

namespace ZalneTor.Gemeinsames
{
    /// <summary>
    /// Leichter Adapter: IProtokollierer -> Action<string> (delegates in bestehende Log-Paths).
    /// </summary>
    public sealed class DelegatProtokollierer : IProtokollierer
    {
        private readonly Action<string> _senke;
        public DelegatProtokollierer(Action<string> senke) { _senke = senke; }
        /// <summary>
        /// Forwards every message unchanged to the delegate passed to the constructor.
        /// </summary>
        public void Log(string nachricht) => _senke(nachricht);
    }
}
