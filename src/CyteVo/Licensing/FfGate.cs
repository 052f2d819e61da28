using System;
using System.Net.Http;
using System.Threading;
using GalroRen;

namespace CyteVo.Licensing
{
    /// <summary>
    /// The licence gate. Asks the maker's licence server whether this processor holds a licence for
    /// the product, at Start and then every hour until Dispose. No answer, or one that cannot be read,
    /// counts as Invalid.
    /// </summary>
    internal sealed class FfGate : IDisposable
    {
        private const int RecheckMs = 3600000;
        private const string Site = "driver-licensing.example";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly int _productCode;
        private readonly Action _onChanged;
        private readonly string _driverName;
        private readonly object _lock = new object();
        private Timer _timer;
        private bool _disposed;
        private LicState? _state;
        private string[] _lines = new string[0];

        internal FfGate(int productCode, Action onChanged, string driverName)
        {
            _productCode = productCode;
            _onChanged = onChanged;
            _driverName = driverName;
        }

        internal bool Allowed { get { lock (_lock) return _state == LicState.Licensed || _state == LicState.Trial; } }

        internal bool Licensed { get { lock (_lock) return _state == LicState.Licensed; } }

        // Empty until the first answer.
        internal string[] Lines { get { lock (_lock) return _lines; } }

        // The checks run on the thread pool, so the caller never waits for the server.
        internal void Start()
        {
            lock (_lock)
            {
                if (_timer == null && !_disposed) _timer = new Timer(Check, null, 0, RecheckMs);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                if (_timer != null) { _timer.Dispose(); _timer = null; }
            }
        }

        // The server is a setting, FF_SERVER, so that no run goes to the maker's own.
        internal static string Ask(string query)
        {
            string server = Environment.GetEnvironmentVariable("FF_SERVER");
            Uri baseUri = new Uri(string.IsNullOrEmpty(server) ? "https://" + Site + "/" : server.TrimEnd('/') + "/");
            return Http.GetStringAsync(new Uri(baseUri, query)).GetAwaiter().GetResult();
        }

        private void Check(object state)
        {
            LicState answer = LicState.Invalid;
            int daysLeft = 0;
            try
            {
                var reply = MiniJson.AsObject(MiniJson.Parse(Ask("licence?product=" + _productCode +
                    "&driver=" + Uri.EscapeDataString(_driverName) + "&processor=" + Uri.EscapeDataString(Environment.MachineName))));
                string text = MiniJson.GetString(reply, "state");
                foreach (LicState s in Enum.GetValues(typeof(LicState))) if (s.ToString() == text) answer = s;
                daysLeft = MiniJson.GetInt(reply, "daysLeft", 0);
            }
            catch (Exception) { }

            string[] lines = LinesFor(answer, daysLeft);
            lock (_lock)
            {
                if (_disposed) return;
                // Told only when the state or the lines change.
                if (_state == answer && string.Join("\n", _lines) == string.Join("\n", lines)) return;
                _state = answer;
                _lines = lines;
            }
            if (_onChanged != null) _onChanged();
        }

        private static string[] LinesFor(LicState state, int daysLeft)
        {
            switch (state)
            {
                case LicState.Licensed: return new[] { "Licensed", "" };
                case LicState.Trial: return new[] { "Trial: " + daysLeft + (daysLeft == 1 ? " day" : " days") + " left", "Licence from " + Site };
                case LicState.Expired: return new[] { "Trial ended", "Licence needed from " + Site };
                default: return new[] { "No valid licence", "Licence needed from " + Site };
            }
        }
    }
}
