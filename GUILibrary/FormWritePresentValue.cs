using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace GUILibrary
{
    /// <summary>
    /// Shows an object's Present_Value and its 16-slot Priority_Array, with a Set and a Relinquish button per slot
    /// (PriorityArrayDisplay). Slot 6 is reserved for minimum on/off and is shown only.
    /// </summary>
    public class FormWritePresentValue : Form
    {
        public BACnetObject objectToWriteTo;

        /// <summary>
        /// Binary objects: a slot is set by choosing Active or Inactive (FormActiveInactive) instead of typing a value
        /// </summary>
        public bool isBinaryStyle;

        /// <summary>
        /// Where the first slot's text box goes, in unscaled pixels
        /// </summary>
        public int baseXloc = 40;
        public int baseYloc = 50;

        const int slotCount = 16;
        readonly List<PriorityArrayDisplay> slots = new List<PriorityArrayDisplay>();
        readonly Label labelPresentValue;

        public FormWritePresentValue(BACnetObject objectToWriteTo)
        {
            this.objectToWriteTo = objectToWriteTo;
            OBJECT_TYPE type = objectToWriteTo.propObjectID.objectID.objectType;
            isBinaryStyle = type == OBJECT_TYPE.OBJECT_BINARY_OUTPUT || type == OBJECT_TYPE.OBJECT_BINARY_VALUE;

            Text = "Write Present Value: " + objectToWriteTo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            // baseXloc and baseYloc are field initializers, so they are already 40 and 50 here;
            // changing them later moves nothing. Unscaled this is 280 × 460 (50 + 16 × 25 + 10);
            // at 144 dpi it becomes 420 × 690.
            ClientSize = new Size(RescaleX(baseXloc + 240), RescaleY(baseYloc + slotCount * 25 + 10));

            labelPresentValue = new Label();
            labelPresentValue.Location = new Point(RescaleX(baseXloc - 20), RescaleY(15));
            labelPresentValue.Size = new Size(RescaleX(260), RescaleY(20));
            Controls.Add(labelPresentValue);

            for (int i = 0; i < slotCount; i++)
            {
                slots.Add(new PriorityArrayDisplay(this, i));
            }

            Load += (sender, e) => ReadAndPopulate();
        }

        /// <summary>
        /// Scales a horizontal design-time distance (at 96 dpi) to the screen's resolution
        /// </summary>
        public static int RescaleX(int x)
        {
            return Rescale(x, true);
        }

        /// <summary>
        /// Scales a vertical design-time distance (at 96 dpi) to the screen's resolution
        /// </summary>
        public static int RescaleY(int y)
        {
            return Rescale(y, false);
        }

        static int Rescale(int value, bool horizontal)
        {
            try
            {
                // A screen device context gives the primary display's dpi; at 120 dpi, 40 becomes
                // 50. Any failure leaves the value unscaled.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    float dpi = horizontal ? g.DpiX : g.DpiY;
                    return (int)Math.Round(value * dpi / 96f);
                }
            }
            catch (Exception)
            {
                return value;
            }
        }

        /// <summary>
        /// Reads Present_Value and Priority_Array from the device and shows them ("NULL" for an empty slot)
        /// </summary>
        public void ReadAndPopulate()
        {
            BACnetDevice device = objectToWriteTo.parentDevice;
            if (device == null)
            {
                labelPresentValue.Text = "Present Value: (no device to read from)";
                return;
            }

            BACnetDatatypeObjectIdentifier oid = objectToWriteTo.propObjectID.objectID;
            RespType pv = device.PollPropertyResp(oid, PROPERTY_ID.PROP_PRESENT_VALUE, null, true, true);
            BACnetProperty pvProperty = pv.GetBACnetProperty();
            // With no property in the reply, the reply itself is shown in parentheses.
            labelPresentValue.Text = "Present Value: " + (pvProperty == null ? "(" + pv + ")" : pvProperty.ToString());

            RespType pa = device.PollPropertyResp(oid, PROPERTY_ID.PROP_PRIORITY_ARRAY, null, true, true);
            BACnetProperty paProperty = pa.GetBACnetProperty();
            for (int i = 0; i < slots.Count; i++)
            {
                // A missing Priority_Array, or one shorter than 16, shows "?" in the slots it does
                // not cover, so no slot keeps text from an earlier read.
                if (paProperty != null && i < paProperty.values.Count)
                {
                    // values[i] goes to slot i, so slot index 0 shows priority 1.
                    slots[i].tb.Text = paProperty.values[i] is BACnetDatatypeNull ? "NULL" : paProperty.values[i].ToString();
                }
                else
                {
                    slots[i].tb.Text = "?";
                }
            }
        }
    }
}
