/*
 * Turns incoming BACnet packets into rows of a virtual-mode event log shown in a ListView. Update
 * inspects each application-layer packet and, for COV and event notifications, appends an
 * EventEntry and grows VirtualListSize to match. The ListView then calls
 * listView_RetrieveVirtualItem to build each visible row on demand from that list. Both sides,
 * plus Clear, lock the event list, so its contents and the reported list size change together.
 * Column widths are restored from saved settings at construction and saved again whenever a width
 * changes.
 */
using BACnetLibrary;
using BaseLibrary;
using Reporters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace GUILibrary
{
    public class EventManager
    {
        private ListView_for_Logs_with_Controls listView;
        /// <summary>
        /// Backing store for the virtual list; row i in the view is entry i here, and every access
        /// locks on this list.
        /// </summary>
        private List<EventEntry> ourEvents2 = new List<EventEntry>();

        public EventManager(ListView_for_Logs_with_Controls listViewDisplay)
        {
            this.listView = listViewDisplay;
            this.listView.View = System.Windows.Forms.View.Details;
            // note - careful of which order these are in; must retrieve data type on first column
            this.listView.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(listView_RetrieveVirtualItem);
            this.listView.VirtualMode = true;
            this.listView.VirtualListSize = 0;
            this.listView.FullRowSelect = true;

            this.listView.Columns.Add("Type");
            this.listView.Columns.Add("Pri");
            this.listView.Columns.Add("Message");


            this.listView.ColumnWidthChanged += new ColumnWidthChangedEventHandler(listViewLog_ColumnWidthChanged);

            this.listView.LoadSettings();
            this.listView.AdjustLastColumnToFill(this.listView.Width); // just in case
        }

        void listViewLog_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            this.listView.SaveSettings();
        }

        /// <summary>
        /// Builds the row the virtual ListView asks for at e.ItemIndex; the index is only valid
        /// while it is below VirtualListSize, which is kept equal to the list count under the same
        /// lock.
        /// </summary>
        void listView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // The first column shows "Hi " plus the row index, e.g. "Hi 3" for the fourth row; the
            // second column is the fixed text "col2".
            ListViewItem listViewItem = new ListViewItem("Hi " + e.ItemIndex.ToString());
            listViewItem.SubItems.Add("col2");
            lock (this.ourEvents2)
            {
                listViewItem.SubItems.Add(this.ourEvents2[e.ItemIndex].message);
                // Only the first meta comment decides the highlight: orange when it is just a
                // warning, red otherwise, with its text as the tooltip; entries with no comments
                // keep default colours.
                if ((this.ourEvents2[e.ItemIndex].metacomments != null) && (this.ourEvents2[e.ItemIndex].metacomments?.commentList.Count > 0))
                {
                    if (this.ourEvents2[e.ItemIndex].metacomments.commentList[0].justWarning == true) listViewItem.BackColor = System.Drawing.Color.Orange;
                    else listViewItem.BackColor = System.Drawing.Color.Red;
                    listViewItem.ToolTipText = this.ourEvents2[e.ItemIndex].metacomments.commentList[0].text;
                }
                // Pads with filler text so the row has one sub-item per column of the sending
                // control.
                while (listViewItem.SubItems.Count < ((ListView_for_Logs_with_Controls)sender).Columns.Count)
                {
                    listViewItem.SubItems.Add("m1148");
                }
            }
            e.Item = listViewItem;
        }

        /// <summary>
        /// Zeroes the view's size before emptying the list, inside the lock, so a row request
        /// cannot land on an index the list no longer has.
        /// </summary>
        public void Clear()
        {
            lock (this.ourEvents2)
            {
                this.listView.VirtualListSize = 0;
                ourEvents2.Clear();
            }
        }

        /// <summary>
        /// Network-layer messages and every application PDU type other than unconfirmed requests
        /// add nothing; PDU types outside the listed set are reported as to-do items.
        /// </summary>
        public void Update(BACnetInPacket pkt)
        {
            if (pkt.networkMessage != null)
            {
                // do nothing at this time
            }
            else if (pkt.bacnetMessage is MessageTypeApp)
            {
                MessageTypeApp amessage = pkt.bacnetMessage as MessageTypeApp;
                switch (amessage.pduType)
                {
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_UNCONFIRMED_REQUEST:  // unconfirmed messages 
                        switch (amessage.unconfirmedServiceChoice)
                        {
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_COV_NOTIFICATION:
                                lock (this.ourEvents2)
                                {
                                    this.ourEvents2.Add(new EventEntry("COV Notification received from " + pkt.route.localMACaddress.ToString()));
                                    this.listView.VirtualListSize = this.ourEvents2.Count;
                                }
                                break;
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_EVENT_NOTIFICATION:
                                {
                                    // An event notification service choice must come with the
                                    // matching request type; otherwise a ProgrammingException is
                                    // thrown.
                                    APDUunconfirmedServiceRequestEventNotification aPDUunconfirmedServiceRequestEventNotification = amessage as APDUunconfirmedServiceRequestEventNotification;
                                    if (aPDUunconfirmedServiceRequestEventNotification == null)
                                        throw new ProgrammingException("m1072 - " + amessage, null);
                                    lock (this.ourEvents2)
                                    {
                                        // A missing messageText gives a null message; the packet's
                                        // meta comments are handed to the entry so the row can be
                                        // coloured from them.
                                        EventEntry el = new EventEntry(aPDUunconfirmedServiceRequestEventNotification.eParams.messageText?.ToString());
                                        MetaComment.Transfer(ref el.metacomments, pkt.metaComments);
                                        this.ourEvents2.Add(el);
                                        this.listView.VirtualListSize = this.ourEvents2.Count;
                                    }
                                }
                                break;
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_AM:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_IHAVE:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_PRIVATE_TRANSFER:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_IS:
                                break;
                            // Services not listed above are reported through Reports.MessageTodo
                            // rather than failing.
                            default:
                                Reports.MessageTodo("m1149 - Implement: " + amessage.unconfirmedServiceChoice.ToString());
                                break;
                        }
                        break;
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_CONFIRMED_REQUEST:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_SIMPLE_ACK:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_COMPLEX_ACK:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_SEGMENT_ACK:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_ERROR:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_REJECT:
                    case MessageTypeApp.PDU_TYPE.PDU_TYPE_ABORT:
                        break;
                    default:
                        Reports.MessageTodo("m1150 - EventManager needs to parse this message still: " + pkt.messageAPDU.pduType.ToString());
                        break;
                }
            }
        }
    }
}
