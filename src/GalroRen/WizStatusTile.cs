/*
 * Keeps the status tile's state under one lock and republishes it as a UI definition string. Each
 * setter normalizes nulls and returns early when nothing changed; otherwise it calls
 * RefreshLocked. RefreshLocked rebuilds the XML and derives the main status line. Notifications go
 * out only after MarkAttached; before that, changes just update the cached definition, which
 * UiDefinition returns. BuildUi reads the licence, light count and search fields to produce three
 * text cards.
 */
using System;
using System.Text;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace GalroRen
{
    /// <summary>
    /// The driver's status page: the licence state, how many lights were found and are online, and
    /// the last search.
    ///
    /// <see cref="Card"/> XML-escapes every piece of runtime text that reaches the UI definition, so
    /// the definition always stays well-formed.
    /// </summary>
    public sealed class WizStatusTile : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Guards every field below, including the cached definition; all reads and writes of those
        /// fields happen inside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The last built definition, compared against each rebuild to decide whether to notify.
        /// </summary>
        private string _ui;
        /// <summary>
        /// False until MarkAttached. While false, changes are stored but not published.
        /// </summary>
        private bool _attached;
        private string _lic1 = "";
        private string _lic2 = "";
        private bool _licensed;
        /// <summary>
        /// When set, this takes priority over every other state in the main status line.
        /// </summary>
        private bool _locked;
        private string _search = "";
        private int _found, _online;

        internal WizStatusTile(string controllerId) : base(controllerId)
        {
            MainTitle = "Halo WiZ Pro";
            MainIcon = "icGenericDevice";
            MainStatus = "Starting";
            Online = true;
            Ready = true;
            // Built here so UiDefinition holds a full definition before any setter runs; nothing
            // is notified at this point.
            _ui = BuildUi();
        }

        [EntityPropertyAttribute(Id = "onlineIndicator:isOnline")]
        public bool Online { get; private set; }

        [EntityPropertyAttribute(Id = "readyIndicator:isReady")]
        public bool Ready { get; private set; }

        [EntityPropertyAttribute(Id = "extension:uiDefinition")]
        public string UiDefinition { get { lock (_lock) return _ui; } }

        [EntityPropertyAttribute(Id = "mainIcon")]
        public string MainIcon { get; private set; }

        [EntityPropertyAttribute(Id = "mainStatus")]
        public string MainStatus { get; private set; }

        [EntityPropertyAttribute(Id = "mainTitle")]
        public string MainTitle { get; private set; }

        internal void MarkAttached()
        {
            lock (_lock) _attached = true;
        }

        internal void SetLicence(string line1, string line2, bool licensed, bool locked)
        {
            lock (_lock)
            {
                line1 = line1 ?? "";
                line2 = line2 ?? "";
                // Unchanged input skips the rebuild and any notification.
                if (line1 == _lic1 && line2 == _lic2 && licensed == _licensed && locked == _locked) return;
                _lic1 = line1; _lic2 = line2; _licensed = licensed; _locked = locked;
                RefreshLocked();
            }
        }

        internal void SetSearch(string text)
        {
            lock (_lock)
            {
                text = text ?? "";
                if (text == _search) return;
                _search = text;
                RefreshLocked();
            }
        }

        internal void SetLights(int found, int online)
        {
            lock (_lock)
            {
                if (found == _found && online == _online) return;
                _found = found; _online = online;
                RefreshLocked();
            }
        }

        private static string XmlEscape(string text)
        {
            // Ampersand first, or every escape after it is double-escaped.
            return (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// The id is inserted unescaped, and every caller passes a fixed id. The title and both
        /// lines are escaped, and a null or empty second line leaves the line2label attribute out.
        /// </summary>
        private static string Card(string id, string title, string line1, string line2)
        {
            return "<textdisplay id=\"" + id + "\" title=\"" + XmlEscape(title) + "\" line1label=\"" + XmlEscape(line1) + "\""
                 + (string.IsNullOrEmpty(line2) ? "" : " line2label=\"" + XmlEscape(line2) + "\"") + "/>";
        }

        /// <summary>
        /// Licensed wins; otherwise this shows the first licence line, or a placeholder while that
        /// line is empty.
        /// </summary>
        private string LicenceHeadline()
        {
            if (_licensed) return "Licensed";
            if (_lic1.Length > 0) return _lic1;
            return "Checking the licence";
        }

        private string LightsText()
        {
            // For example, 3 found and 2 online reads "3 lights, 2 online". With 0 found, the
            // online count is not shown.
            if (_found == 0) return "No lights found yet";
            return _found.ToString() + (_found == 1 ? " light" : " lights") + ", " + _online.ToString() + " online";
        }

        /// <summary>Rebuild and publish, the caller already holds the lock.</summary>
        private void RefreshLocked()
        {
            string built = BuildUi();
            // Comparing before publishing means a setter change that leaves the text the same
            // sends nothing.
            bool changed = built != _ui;
            _ui = built;
            if (changed && _attached) Notify("extension:uiDefinition", _ui);

            // The priority is locked, then licensed, then the first licence line, then Starting,
            // so a state that is both locked and licensed shows the trial-ended text.
            string status = _locked ? "Trial ended | licence needed" : _licensed ? "Licensed" : _lic1.Length > 0 ? _lic1 : "Starting";
            if (MainStatus != status)
            {
                MainStatus = status;
                if (_attached) Notify("mainStatus", status);
            }
        }

        private void Notify(string id, string value)
        {
            // A failed notification is ignored; the next change publishes the current state again.
            try { NotifyPropertyChanged(id, new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue(value)); }
            catch (Exception) { }
        }

        private string BuildUi()
        {
            StringBuilder t = new StringBuilder();
            t.Append("<subheader id=\"sLicHdr\" label=\"Licence\"/>");
            t.Append("<controlgroup>");
            // The second licence line is shown only while unlicensed.
            t.Append(Card("cLic", "Licence", LicenceHeadline(), _licensed ? null : _lic2));
            t.Append(Card("cLights", "Lights", LightsText(), null));
            t.Append(Card("cSearch", "Last Search", _search.Length > 0 ? _search : "Not run yet", null));
            t.Append("</controlgroup>");

            // The braced tile and layout values name the mainIcon, mainStatus and mainTitle
            // property ids declared above.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>"
                + "<uidefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\""
                + " xsi:noNamespaceSchemaLocation=\"https://prd-use-rad-assets.azurewebsites.net/ExtensionsSchemaDefinition_v1_0.xsd\">"
                + "<version ver=\"3.0\"/>"
                + "<tile icon=\"{mainIcon}\" status=\"{mainStatus}\" navigation=\"show:MainPage\" showinhomepage=\"#false\" showinroompage=\"#true\"/>"
                + "<layouts><layout id=\"MainPage\" isdefaultlayout=\"#true\" title=\"{mainTitle}\"><controls>"
                + t + "</controls></layout></layouts>"
                + "</uidefinition>";
        }
    }
}
