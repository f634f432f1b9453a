/*
 * Keeps a reducer's icon oriented by the diameters of its first inlet and first outlet segments:
 * it is flipped when the inlet is smaller. A flip changes the icon, swaps the ports of the
 * adjoining center lines, toggles the flag and fires an UpdateStream event.
 */
using System;
using System.Globalization;

namespace pfslib {
    public class Reducer : InlineComponent {
        private bool _flipped;

        public Reducer(PID parent) : base(parent, "PipingComponent") {
            _flipped = false;
        }

        public bool Flipped {
            get {
                return _flipped;
            }
        }

        /// <summary>
        /// Returns without change when a stream is missing or a diameter is blank; a diameter that
        /// is not a number throws. For example, inlet 50 and outlet 80 need a flipped icon, while
        /// 80 and 50, or equal diameters, do not. It flips only when the current state differs, so
        /// repeated calls are harmless.
        /// </summary>
        public void CheckOrientation() {
            if(InletStreams.Count == 0 || OutletStreams.Count == 0)
                return;
            PipingSegment segin = (PipingSegment)InletStreams[0];
            PipingSegment segout = (PipingSegment)OutletStreams[0];
            if(String.IsNullOrWhiteSpace(segin.Diameter) || String.IsNullOrWhiteSpace(segout.Diameter))
                return;
            double din = Double.Parse(segin.Diameter, CultureInfo.InvariantCulture.NumberFormat);
            double dout = Double.Parse(segout.Diameter, CultureInfo.InvariantCulture.NumberFormat);
            if(din < dout) {
                if(_flipped == false)
                    FlipIcon();
            }
            else {
                if(_flipped == true)
                    FlipIcon();
            }
        }

        private void FlipIcon() {
            ApplyModification(4);
            FlipPort();
            _flipped = !_flipped;
            _parent.Flowsheet.FireEvent("UpdateStream", Owner.Name);
        }

        private void FlipPort() {
            PipingSegment segin = (PipingSegment)InletStreams[0];
            PipingSegment segout = (PipingSegment)OutletStreams[0];
            CenterLine line1 = segin.GetLine(1);
            CenterLine line2 = segout.GetLine(0);
            PIDPort port1 = line1.GetPort(1);
            PIDPort port2 = line2.GetPort(0);
            line1.SetPort(1, port2);
            line2.SetPort(0, port1);
        }

        public override void LoadXml(System.Xml.XmlNode root, ShapeCatalog catalog) {
            base.LoadXml(root, catalog);
            // After loading, the reducer is taken to be flipped when its first connection point's
            // angle differs from the component angle.
            if(_connectionpoints[0].Angle != _angle) {
                _flipped = true;
            }
        }
    }
}
