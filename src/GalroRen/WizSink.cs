/*
 * Declares a delegate taking a key, a WizAction and a text-reporting callback.
 */
using System;

namespace GalroRen
{
    internal delegate void WizSink(string key, WizAction action, Action<string> report);
}
