/*
 * Subclasses SerialPort so that disposing first looks up the base class's non-public
 * internalSerialStream field by reflection and disposes that stream directly. Any exception from
 * doing so is discarded, and then the normal base disposal runs.
 */
using System.IO.Ports;
using System.Reflection;
using System.ComponentModel;
using System.IO;

namespace PeldaRo
{
    [DesignerCategory("Code")]
    class ExSerialPort : SerialPort
    {
        public ExSerialPort(string name) : base(name)
        {
        }

        protected override void Dispose(bool disposing)
        {
            FieldInfo internalSerialStreamField = typeof(SerialPort).GetField("internalSerialStream", BindingFlags.NonPublic | BindingFlags.Instance);
            // Mono's SerialPort has no such field; then there is no stream to dispose here.
            Stream internalSerialStream = (internalSerialStreamField != null) ? (Stream)internalSerialStreamField.GetValue(this) : null;
            
            if (internalSerialStream != null)
            {
                // Any exception from the stream's own disposal is swallowed so that base.Dispose
                // below still runs.
                try
                {
                    internalSerialStream.Dispose();
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }
    }
}
