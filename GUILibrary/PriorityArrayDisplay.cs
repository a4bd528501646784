/*
 * Builds one row of a priority-array editor on a FormWritePresentValue: a numbered label and a
 * text box, plus Relinquish and, on non-binary forms, Set buttons on every row except index 5. Set
 * writes the text box value as the present value at priority index + 1, typed by the target
 * object's type. Binary-style forms instead open an Active/Inactive chooser when the box or Set is
 * clicked. Relinquish writes a null at that priority. After each write the parent form re-reads
 * and repopulates itself, and the wait cursor is shown while this runs.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
{
    internal class PriorityArrayDisplay
    {
        internal TextBox tb;
        internal Label lb;
        internal Button btSet;
        internal Button btRelinquish;
        /// <summary>
        /// Zero-based row number; the priority written by this row is index + 1, so row 0 writes
        /// priority 1.
        /// </summary>
        int index;
        FormWritePresentValue setvalForm;

        /// <summary>
        /// Handles the Set button: binary-style forms delegate to the chooser dialog, other forms
        /// parse the text box and write it directly.
        /// </summary>
        void ourSetButtonClick(object sender, EventArgs e)
        {
            if (setvalForm.isBinaryStyle)
            {
                ChooseAndWriteBinary(setvalForm, tb, index + 1);
            }
            else
            {
                try
                {
                    setvalForm.UseWaitCursor = true;
                    switch (setvalForm.objectToWriteTo.propObjectID.objectID.objectType)
                    {
                        case BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT:
                        case BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE:
                            BACnetDatatypeReal tmpReal = new BACnetDatatypeReal(Convert.ToDouble(tb.Text));
                            setvalForm.objectToWriteTo.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, tmpReal, index + 1);
                            break;
                        case BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT:
                        case BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE:
                            BACnetDatatypeUnsigned tmpUInt = new BACnetDatatypeUnsigned((uint)Convert.ToInt32(tb.Text));
                            setvalForm.objectToWriteTo.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, tmpUInt, index + 1);
                            break;
                        case BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT:
                        case BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE:
                            break;
                    }
                }
                catch
                {
                    tb.Text = "Bad Format";
                }
            }
            // Runs after both success and failure so the form shows the values read back from the
            // object.
            setvalForm.ReadAndPopulate();
            setvalForm.UseWaitCursor = false;
        }

        /// <summary>
        /// A StringBuilder is handed to the dialog so the choice can be written back into it; the
        /// text box then takes that text, and WhatShouldWeWrite maps it to a value to write.
        /// </summary>
        static void ChooseAndWriteBinary(FormWritePresentValue parentForm, TextBox tbLocal, int priArrayIndex)
        {
            StringBuilder sb = new StringBuilder(tbLocal.Text);
            FormActiveInactive fai = new FormActiveInactive(sb);
            fai.ShowDialog(parentForm);
            tbLocal.Text = sb.ToString();
            parentForm.UseWaitCursor = true;
            BACnetDatatypeEnumerated tmpEnum = WhatShouldWeWrite(tbLocal.Text);
            // Text that is neither "Active" nor "Inactive" yields null, so nothing is written, but
            // the form is still re-read.
            if (tmpEnum != null)
            {
                parentForm.objectToWriteTo.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, tmpEnum, priArrayIndex, -1, true, true, 3u, false);
            }
            parentForm.ReadAndPopulate();
            parentForm.UseWaitCursor = false;
        }

        /// <summary>
        /// Compares exactly and case-sensitively: "active" or "" returns null.
        /// </summary>
        internal static BACnetDatatypeEnumerated WhatShouldWeWrite(string value)
        {
            BACnetDatatypeEnumerated result = null;
            if (value.Equals("Active"))
            {
                result = new BACnetDatatypeBinaryPV(true);
            }
            else if (value.Equals("Inactive"))
            {
                result = new BACnetDatatypeBinaryPV(false);
            }
            return result;
        }

        /// <summary>
        /// Writing a null at this row's priority relinquishes it; any exception is reported through
        /// Reports.MessagePanic instead of being rethrown.
        /// </summary>
        void ourRelinquishButtonClick(object sender, EventArgs e)
        {
            try
            {
                setvalForm.UseWaitCursor = true;
                setvalForm.objectToWriteTo.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, new BACnetDatatypeNull(), index + 1);
                setvalForm.ReadAndPopulate();
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("m2241 - Failing to write " + ex.ToString());
            }
            finally
            {
                // In finally so the wait cursor is cleared even when the write or re-read throws.
                setvalForm.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Clicking the text box opens the chooser on binary-style forms; otherwise it selects the
        /// whole text for typing.
        /// </summary>
        void textBoxSetClicked(object sender, EventArgs e)
        {
            if (setvalForm.isBinaryStyle)
            {
                ChooseAndWriteBinary(setvalForm, tb, index + 1);
            }
            else
            {
                tb.Focus();
                tb.SelectAll();
            }
        }

        internal PriorityArrayDisplay(FormWritePresentValue f, int index)
        {
            setvalForm = f;

            // Rows are 25 units apart before rescaling; for index 3 localY is baseYloc + 74, and
            // the label reads "4".
            int localY = f.baseYloc + (index * (25)) - 1;
            this.index = index;
            lb = new Label();
            lb.Location = new Point(FormWritePresentValue.RescaleX(f.baseXloc - 20), FormWritePresentValue.RescaleY(localY + 2));
            lb.Size = new Size(FormWritePresentValue.RescaleX(38), FormWritePresentValue.RescaleY(13));
            lb.Text = (index + 1).ToString();
            tb = new TextBox();
            tb.Location = new Point(FormWritePresentValue.RescaleX(f.baseXloc), FormWritePresentValue.RescaleY(localY));
            tb.Size = new Size(FormWritePresentValue.RescaleX(88), FormWritePresentValue.RescaleY(20));
            tb.Click += textBoxSetClicked;
            f.Controls.Add(tb);
            f.Controls.Add(lb);
            // Row index 5 (priority 6) gets no buttons and a disabled text box, so it can only be
            // viewed.
            if (index != 5)
            {
                if (!f.isBinaryStyle)
                {
                    btSet = new Button();
                    btSet.Text = "Set";
                    btSet.Location = new Point(FormWritePresentValue.RescaleX(f.baseXloc + 100), FormWritePresentValue.RescaleY(localY));
                    btSet.Size = new Size(FormWritePresentValue.RescaleX(45), FormWritePresentValue.RescaleY(23));
                    btSet.UseVisualStyleBackColor = true;
                    btSet.Click += ourSetButtonClick;
                }
                btRelinquish = new Button();
                btRelinquish.Text = "Relinquish";
                btRelinquish.Location = new Point(FormWritePresentValue.RescaleX(f.baseXloc + 150), FormWritePresentValue.RescaleY(localY - 1));
                btRelinquish.Size = new Size(FormWritePresentValue.RescaleX(75), FormWritePresentValue.RescaleY(23));
                btRelinquish.UseVisualStyleBackColor = true;
                btRelinquish.Click += ourRelinquishButtonClick;
                f.Controls.Add(btSet);
                f.Controls.Add(btRelinquish);
            }
            else
            {
                tb.Enabled = false;
            }
        }
    }
}
