/*
 * An annotation block backed by an AcsAnnotation record. LoadAds copies the identifier, icon,
 * position, scale and attachment target from the record. SaveAds writes them back, first creating
 * any missing position or icon sub-record. An annotation attached to a block keeps a fixed offset
 * from it. The parameterless Move reapplies that offset after the target moves, and the overriding
 * Move recomputes it after the annotation itself is moved.
 */
using System.Collections.Generic;
using System.Xml;
using AspenTech.Adb.Acs;

namespace pfslib
{
    public class Annotation: Block
    {
        private AcsAnnotation m_acsAnnotation;
        private Block m_target;
        /// <summary>
        /// Offset from the target's origin, set on attach and after each direct move of the
        /// annotation.
        /// </summary>
        private float m_dx, m_dy;

        public Annotation(bool bHysys = false, Flowsheet parent = null):base(bHysys, parent, false) {
            NoModel = true;
        }

        public AcsAnnotation AcsAnnotation { get { return m_acsAnnotation; } set { m_acsAnnotation = value; } }
        /// <summary>
        /// A null target detaches. Example: annotation at (120, 50) and target at (100, 40) store
        /// an offset of (20, 10).
        /// </summary>
        public void AttachTo(Block target) {
            if (target != null) {
                target.AttachAnnotation(this);
                AttachTarget = target.GetID();
                m_dx = m_bx[0] - target.m_bx[0];
                m_dy = m_by[0] - target.m_by[0];
            } else {
                if (m_target != null) m_target.DetachAnnotation(this);
                AttachTarget = null;
            }
            m_target = target;
        }
        /// <summary>
        /// Keeps the stored offset after the target moves. It does nothing while unattached.
        /// </summary>
        public void Move() {
            if (m_target != null) {
                m_bx[0] = m_target.m_bx[0] + m_dx;
                m_by[0] = m_target.m_by[0] + m_dy;
            }
        }
        public override void Move(Flowsheet flowsheet, int x, int y, List<string> streamlist, bool alone = true) {
            // The offset is recomputed so the new placement relative to the target is kept on the
            // next follow.
            base.Move(flowsheet, x, y, streamlist);
            if (m_target != null) {
                m_dx = m_bx[0] - m_target.m_bx[0];
                m_dy = m_by[0] - m_target.m_by[0];
            }
        }

        /// <summary>
        /// Requires m_acsAnnotation to be set before the call.
        /// </summary>
        internal override void LoadAds(Flowsheet sheet) {
            m_ID = m_acsAnnotation.ID;
            AcsPfsBlock pfsblk = m_acsAnnotation.PfsBlock;
            m_ModelName = pfsblk.Icon.ModelName;
            m_IconName = pfsblk.Icon.IconName;
            SetIcon(sheet.IconLib);
            if (pfsblk.Icon.IconDefinition != null) {
                XmlDocument doc = new XmlDocument();

                // The icon definition is a fragment, so it is wrapped in one Icon root with the
                // pfs namespace to parse as a single document.
                string s = "<Icon xmlns=\"http://localhost/pfs\" >" + pfsblk.Icon.IconDefinition + "</Icon>";
                doc.LoadXml(s);
                CloneIcon(doc.DocumentElement);
                GetIconSize();
            }
            m_bx[0] = (float)pfsblk.Position.X;
            m_by[0] = (float)pfsblk.Position.Y;
            m_modifier = pfsblk.Icon.Modifier;
            // Only ScaleX is read and used as the block's single scale.
            m_scale = (float)pfsblk.Icon.ScaleX;
            // Only the target's ID is recorded here. m_target stays unset, so the parameterless
            // Move does nothing until AttachTo is called.
            if (m_acsAnnotation.AttachTo != null) {
                AttachTarget = m_acsAnnotation.AttachTo;
            }
        }
        public override void SaveAds() {
            if (m_acsAnnotation == null) return;
            AcsPfsBlock pfsblk = null;
            m_acsAnnotation.ID = m_ID;
            // Missing sub-records are created in the parent's AdbTop store, in the order block,
            // position, icon, so each later write has a record to go to.
            if (m_acsAnnotation.PfsBlock.Record == null) {
                m_acsAnnotation.PfsBlock = new AcsPfsBlock(m_parent.AdbTop);
            }
            pfsblk = m_acsAnnotation.PfsBlock;
            if (pfsblk.Position.Record == null) {
                pfsblk.Position = new AcsCoordinate(m_parent.AdbTop);
            }
            pfsblk.Position.X = m_bx[0];
            pfsblk.Position.Y = m_by[0];

            if (pfsblk.Icon.Record == null) {
                pfsblk.Icon = new AcsIcon(m_parent.AdbTop);
            }

            SaveAdsIcon(pfsblk.Icon);

            if (m_acsAnnotation != null) {
                // With no AttachTarget, the record's AttachTo keeps its earlier value.
                if (AttachTarget != null) m_acsAnnotation.AttachTo = AttachTarget;
            }
        }
    }
}
