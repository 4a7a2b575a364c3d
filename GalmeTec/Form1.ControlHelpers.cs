/*
 * Wraps single WinForms, drawing, XML, process and project calls in static helpers that take their
 * targets as object, cast them to the concrete type and forward one member access or call. Many
 * helpers are meant to be chained: one returns a collection, event part or new object, and the
 * next casts that result back and works on it. Examples are selected list items, XmlDocument nodes
 * and attributes, a Process start info, a file dialog and its stream, or owner-draw event
 * arguments and their Graphics. The helpers keep no state of their own. A wrong argument type
 * throws InvalidCastException at the cast.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using ObbeLix;
using ObviNex;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace GalmeTec
{
  public partial class Form1 : Form
  {
    /// <summary>
    /// NoInlining stops the JIT from inlining the method, so each helper is its own call frame. The
    /// comparison is strict: two equal DateTime values give false. DateTime comparison uses ticks
    /// only, so a local and a UTC value with the same ticks count as equal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsEarlierThan(DateTime first, DateTime second)
    {
      return first < second;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetForeColor(object control, Color color)
    {
      ((Control) control).ForeColor = color;
    }

    /// <summary>
    /// Returns the ListView's live selected-items collection, not a snapshot. GetSelectedItemCount
    /// and GetSelectedItemAt cast their argument to this collection type, so pass them this result
    /// and not the Items collection.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSelectedItems(object listView)
    {
      return (object) ((ListView) listView).SelectedItems;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetSelectedItemCount(object items)
    {
      return ((ListView.SelectedListViewItemCollection) items).Count;
    }

    /// <summary>
    /// Control.MousePosition is in screen coordinates. Pass it through ToClientPoint before
    /// comparing it with a control's item or sub-item bounds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Point GetMousePosition()
    {
      return Control.MousePosition;
    }

    /// <summary>
    /// Converts a screen point to the control's client coordinates. For example, a control whose
    /// client area starts at screen point (100, 200) maps screen point (130, 215) to (30, 15).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Point ToClientPoint(object control, Point point)
    {
      return ((Control) control).PointToClient(point);
    }

    /// <summary>
    /// Gives the item's position in its ListView's Items collection. It is -1 when the item is not
    /// in any ListView.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetItemIndex(object item)
    {
      return ((ListViewItem) item).Index;
    }

    /// <summary>
    /// IndexOf returns -1 when the sub-item is not in this collection. Index 0 is the item's own
    /// text column.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetSubItemIndex(object subItems, object subItem)
    {
      return ((ListViewItem.ListViewSubItemCollection) subItems).IndexOf((ListViewItem.ListViewSubItem) subItem);
    }

    /// <summary>
    /// The index counts within the selection only. With items 2 and 5 selected, index 1 returns
    /// item 5, and an index at or past the selected count throws ArgumentOutOfRangeException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSelectedItemAt(object items, int index)
    {
      return (object) ((ListView.SelectedListViewItemCollection) items)[index];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetItemText(object item)
    {
      return (object) ((ListViewItem) item).Text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetMaximizeBox(object form, bool value)
    {
      ((Form) form).MaximizeBox = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetStartPosition(object form, FormStartPosition position)
    {
      ((Form) form).StartPosition = position;
    }

    /// <summary>
    /// Shows the form modally and blocks until it closes. The result is whatever DialogResult the
    /// form set when it closed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static DialogResult ShowFormDialog(object form)
    {
      return ((Form) form).ShowDialog();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetControlBox(object form, bool value)
    {
      ((Form) form).ControlBox = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetBorderStyle(object form, FormBorderStyle style)
    {
      ((Form) form).FormBorderStyle = style;
    }

    /// <summary>
    /// The owner is cast to IWin32Window so the box is modal to that window instead of to the
    /// active one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static DialogResult ShowMessageOwned(
      object owner,
      object text,
      object caption,
      MessageBoxButtons buttons,
      MessageBoxIcon icon)
    {
      return MessageBox.Show((IWin32Window) owner, (string) text, (string) caption, buttons, icon);
    }

    /// <summary>
    /// ToUpper uses the current culture, so the result can differ between machine locales. A null
    /// argument throws at the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object ToUpperText(object text)
    {
      return (object) ((string) text).ToUpper();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static DialogResult ShowMessage(
      object text,
      object caption,
      MessageBoxButtons buttons,
      MessageBoxIcon icon)
    {
      return MessageBox.Show((string) text, (string) caption, buttons, icon);
    }

    /// <summary>
    /// Process start goes through these helpers in order: take StartInfo from the Process, set
    /// FileName and Arguments on it, then call StartProcess. Values set after Start do not affect
    /// the running process.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetProcessStartInfo(object process)
    {
      return (object) ((Process) process).StartInfo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetProcessFileName(object startInfo, object fileName)
    {
      ((ProcessStartInfo) startInfo).FileName = ( string ) fileName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetProcessArguments(object startInfo, object arguments)
    {
      ((ProcessStartInfo) startInfo).Arguments = ( string ) arguments;
    }

    /// <summary>
    /// Process.Start returns true when a new process resource started and false when an existing
    /// one was reused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool StartProcess(object process)
    {
      return ((Process) process).Start();
    }

    /// <summary>
    /// Images are indexed in the order they are added. If Verified is added first and NotVerified
    /// second, SetImageIndex must use 0 and 1 respectively. That only works once the list is also
    /// set as the ListView's SmallImageList.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetImageListImages(object imageList)
    {
      return (object) ((ImageList) imageList).Images;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetVerifiedIcon()
    {
      return (object) Properties.Resources.Verified;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddImage(object images, object image)
    {
      ((ImageList.ImageCollection) images).Add((Image) image);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetNotVerifiedIcon()
    {
      return (object) Properties.Resources.NotVerified;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetSmallImageList(object listView, object imageList)
    {
      ((ListView) listView).SmallImageList = (ImageList) imageList;
    }

    /// <summary>
    /// Returns the sub-item just created and appended at the end. Columns are filled in the order
    /// the sub-items are added.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object AddSubItem(object subItems, object text)
    {
      return (object) ((ListViewItem.ListViewSubItemCollection) subItems).Add((string) text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetImageIndex(object item, int index)
    {
      ((ListViewItem) item).ImageIndex = index;
    }

    /// <summary>
    /// Sets the sub-item's fore and back colors and its font. These show only when the owning item
    /// has UseItemStyleForSubItems set to false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object AddStyledSubItem(
      object subItems,
      object text,
      Color foreColor,
      Color backColor,
      object font)
    {
      return (object) ((ListViewItem.ListViewSubItemCollection) subItems).Add((string) text, foreColor, backColor, (Font) font);
    }

    /// <summary>
    /// Pumps the UI message queue so the window repaints and handles input during long work on the
    /// UI thread. Event handlers can therefore run again before the caller continues.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void ProcessPendingEvents()
    {
      Application.DoEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool CloudObjectExists(object operations, object cloudGuid)
    {
      return ((ADOperations) operations).CheckCloudObjectExistence((string) cloudGuid);
    }

    /// <summary>
    /// Returns the first match at or after startIndex, or -1 if none. For example, searching
    /// "abcabc" for "c" from index 3 gives 5. A startIndex past the text length throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int FindTextIndex(
      object text,
      object value,
      int startIndex,
      StringComparison comparison)
    {
      return ((string) text).IndexOf((string) value, startIndex, comparison);
    }

    /// <summary>
    /// SetCloudGuid and SetObjectType fill an ObjectTemplateModel. FetchObjectDetails passes that
    /// model to ADOperations.GetObjectDetails.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetCloudGuid(object model, object cloudGuid)
    {
      ((ObjectTemplateModel) model).CloudGUID = (string) cloudGuid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetObjectType(object model, object objectType)
    {
      ((ObjectTemplateModel) model).ObjectType = (string) objectType;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object FetchObjectDetails(object operations, object model)
    {
      return (object) ((ADOperations) operations).GetObjectDetails((ObjectTemplateModel) model);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetUniqueIdentifier(object model)
    {
      return (object) ((ObjectTemplateModel) model).UniqueIdentifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetSubItemCount(object subItems)
    {
      return ((ListViewItem.ListViewSubItemCollection) subItems).Count;
    }

    /// <summary>
    /// string.Concat(object, object, object) calls ToString on each argument and treats null as
    /// empty. It accepts non-string values, unlike ConcatFourStrings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object ConcatThree(object first, object second, object third)
    {
      return (object) (string.Concat(first, second, third));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool SendFileToRecycleBin(
      object path,
      Form1.FileOperationFlags flags)
    {
      return Send2RecycleBin((string) path, flags);
    }

    /// <summary>
    /// The identifier is cast to string. Its source is typically the value read through
    /// GetUniqueIdentifier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool SetSyncEnabled(object operations, object identifier, bool enabled)
    {
      return ((ADOperations) operations).EnableDisableSync((string) identifier, enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool SaveLocalObjectGuid(object operations, object identifier, object localGuid)
    {
      return ((ADOperations) operations).SetLocalObjectGUID((string) identifier, (string) localGuid);
    }

    /// <summary>
    /// The node is created by the document but not attached. It appears in the tree only after
    /// AppendXmlChild adds it under a parent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object CreateXmlNode(
      object document,
      XmlNodeType nodeType,
      object name,
      object namespaceUri)
    {
      return (object) ((XmlDocument) document).CreateNode(nodeType, (string) name, (string) namespaceUri);
    }

    /// <summary>
    /// Builds an attribute in three steps: create it with this helper, set its text with
    /// SetXmlNodeValue, then add it to the collection returned by GetXmlAttributes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object CreateXmlAttribute(object document, object name)
    {
      return (object) ((XmlDocument) document).CreateAttribute((string) name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetXmlNodeValue(object node, object value)
    {
      ((XmlNode) node).Value = (string) value;
    }

    /// <summary>
    /// Attributes is null for node types other than elements, so AppendXmlAttribute would then fail
    /// with NullReferenceException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetXmlAttributes(object node)
    {
      return (object) ((XmlNode) node).Attributes;
    }

    /// <summary>
    /// Appending an attribute whose name already exists in the collection replaces the old one
    /// rather than adding a duplicate.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object AppendXmlAttribute(object attributes, object attribute)
    {
      return (object) ((XmlAttributeCollection) attributes).Append((XmlAttribute) attribute);
    }

    /// <summary>
    /// Setting InnerText replaces all child nodes with one text node. Markup characters in the text
    /// are escaped rather than parsed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetXmlInnerText(object node, object text)
    {
      ((XmlNode) node).InnerText = ( string ) text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object AppendXmlChild(object node, object child)
    {
      return (object) ((XmlNode) node).AppendChild((XmlNode) child);
    }

    /// <summary>
    /// OuterXml includes the node's own tag, attributes and all descendants. InnerXml would hold
    /// the contents only.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetXmlOuterXml(object node)
    {
      return (object) ((XmlNode) node).OuterXml;
    }

    /// <summary>
    /// Each argument is cast to string, so a non-string throws while a null adds nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object ConcatFourStrings(object first, object second, object third, object fourth)
    {
      return (object) (( string ) first + ( string ) second + ( string ) third + ( string ) fourth);
    }

    /// <summary>
    /// Joins the array in order. Null elements count as empty strings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object ConcatStringArray(object values)
    {
      return (object) string.Concat((string[])values);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetDialogTitle(object dialog, object title)
    {
      ((FileDialog) dialog).Title = (string) title;
    }

    /// <summary>
    /// The filter is pairs of description and pattern separated by "|", such as "XML files|*.xml".
    /// A malformed filter throws ArgumentException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetDialogFilter(object dialog, object filter)
    {
      ((FileDialog) dialog).Filter = (string) filter;
    }

    /// <summary>
    /// Read FileName or SelectedPath only after this returns DialogResult.OK. After Cancel they
    /// hold the value from before the dialog was shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static DialogResult ShowCommonDialog(object dialog)
    {
      return ((CommonDialog) dialog).ShowDialog();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDialogFileName(object dialog)
    {
      return (object) ((FileDialog) dialog).FileName;
    }

    /// <summary>
    /// Opens the chosen file for writing, creating it or truncating an existing one. The caller
    /// owns the stream and must close it through CloseWriter or CloseStream.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object OpenSaveFile(object dialog)
    {
      return (object) ((SaveFileDialog) dialog).OpenFile();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void WriteText(object writer, object text)
    {
      ((TextWriter) writer).Write((string) text);
    }

    /// <summary>
    /// Closing the writer flushes buffered text and also closes the stream it wraps.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void CloseWriter(object writer)
    {
      ((TextWriter) writer).Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void CloseStream(object stream)
    {
      ((Stream) stream).Close();
    }

    /// <summary>
    /// Alignment is horizontal placement within the layout rectangle. SetLineAlignment sets the
    /// vertical placement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetStringAlignment(object format, StringAlignment alignment)
    {
      ((StringFormat) format).Alignment = alignment;
    }

    /// <summary>
    /// Column headers are custom drawn by filling the header bounds with the WhiteSmoke brush, then
    /// drawing the header text in black with a StringFormat. The DrawColumnHeader event only fires
    /// when the ListView has OwnerDraw enabled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetHeaderGraphics(object args)
    {
      return (object) ((DrawListViewColumnHeaderEventArgs) args).Graphics;
    }

    /// <summary>
    /// The Brushes members are shared system brushes and must not be disposed by the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetWhiteSmokeBrush()
    {
      return (object) Brushes.WhiteSmoke;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Rectangle GetHeaderBounds(object args)
    {
      return ((DrawListViewColumnHeaderEventArgs) args).Bounds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void FillRectangleWith(object graphics, object brush, Rectangle bounds)
    {
      ((Graphics) graphics).FillRectangle((Brush) brush, bounds);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetHeaderColumn(object args)
    {
      return (object) ((DrawListViewColumnHeaderEventArgs) args).Header;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetColumnHeaderText(object header)
    {
      return (object) ((ColumnHeader) header).Text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetBlackBrush()
    {
      return (object) Brushes.Black;
    }

    /// <summary>
    /// Widens integer bounds to a RectangleF without loss, because DrawString takes a float layout
    /// rectangle.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static RectangleF ToRectangleF(Rectangle bounds)
    {
      return ( RectangleF ) bounds;
    }

    /// <summary>
    /// Text is wrapped and clipped to the layout rectangle according to the StringFormat
    /// alignments.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void DrawTextInRectangle(
      object graphics,
      object text,
      object font,
      object brush,
      RectangleF layout,
      object format)
    {
      ((Graphics) graphics).DrawString((string) text, (Font) font, (Brush) brush, layout, (StringFormat) format);
    }

    /// <summary>
    /// With OwnerDraw on, items and sub-items draw nothing unless DrawDefault is set to true. These
    /// setters hand that drawing back to the ListView.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetDrawDefaultItem(object args, bool value)
    {
      ((DrawListViewItemEventArgs) args).DrawDefault = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetDrawDefaultSubItem(object args, bool value)
    {
      ((DrawListViewSubItemEventArgs) args).DrawDefault = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetHeaderColumnIndex(object args)
    {
      return ((DrawListViewColumnHeaderEventArgs) args).ColumnIndex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetSubItemColumnIndex(object args)
    {
      return ((DrawListViewSubItemEventArgs) args).ColumnIndex;
    }

    /// <summary>
    /// Returns null for a control that has no parent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetParentControl(object control)
    {
      return (object) ((Control) control).Parent;
    }

    /// <summary>
    /// Clipboard access needs an STA thread. A null or empty text throws ArgumentNullException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void CopyTextToClipboard(object text)
    {
      Clipboard.SetText((string) text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool EndSession(object database, int sessionId)
    {
      return ((SQLite) database).SessionEnd(sessionId);
    }

    /// <summary>
    /// Setting SelectedPath before showing the dialog preselects that folder. GetSelectedFolderPath
    /// reads the user's choice after OK.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetSelectedFolderPath(object dialog, object path)
    {
      ((FolderBrowserDialog) dialog).SelectedPath = (string) path;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSelectedFolderPath(object dialog)
    {
      return (object) ((FolderBrowserDialog) dialog).SelectedPath;
    }

    /// <summary>
    /// Tab headers are custom drawn from the DrawItem event data. The index picks the tab,
    /// GetTabBounds gives its rectangle, and the state shows whether it is selected, so the
    /// matching brush can be chosen. An index outside the tab range makes GetTabRect throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetDrawItemIndex(object args)
    {
      return ((DrawItemEventArgs) args).Index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Rectangle GetTabBounds(object tabControl, int index)
    {
      return ((TabControl) tabControl).GetTabRect(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static DrawItemState GetDrawItemState(object args)
    {
      return ((DrawItemEventArgs) args).State;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDrawItemGraphics(object args)
    {
      return (object) ((DrawItemEventArgs) args).Graphics;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetWhiteBrush()
    {
      return (object) Brushes.White;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Rectangle GetDrawItemBounds(object args)
    {
      return ((DrawItemEventArgs) args).Bounds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetOrangeRedBrush()
    {
      return (object) Brushes.OrangeRed;
    }

    /// <summary>
    /// Draws the focus rectangle only when the event state reports focus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void DrawItemFocusRectangle(object args)
    {
      ((DrawItemEventArgs) args).DrawFocusRectangle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetControlFont(object control)
    {
      return (object) ((Control) control).Font;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetLineAlignment(object format, StringAlignment alignment)
    {
      ((StringFormat) format).LineAlignment = alignment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTabPages(object tabControl)
    {
      return (object) ((TabControl) tabControl).TabPages;
    }

    /// <summary>
    /// The indexer throws ArgumentOutOfRangeException for an index outside the tab page count.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTabPageAt(object tabPages, int index)
    {
      return (object) ((TabControl.TabPageCollection) tabPages)[index];
    }

    /// <summary>
    /// The resource getters return images typed as object. SetPictureImage casts them back to Image
    /// when it assigns them to a PictureBox.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetQuestionImage2()
    {
      return (object) Properties.Resources.Question2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetPictureImage(object pictureBox, object image)
    {
      ((PictureBox) pictureBox).Image = (Image) image;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetQuestionImage()
    {
      return (object) Properties.Resources.Question;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSaveImage2()
    {
      return (object) Properties.Resources.Save2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSaveImage()
    {
      return (object) Properties.Resources.Save;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetAddImage2()
    {
      return (object) Properties.Resources.Add2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetAddImage()
    {
      return (object) Properties.Resources.Add;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetBrowseImage2()
    {
      return (object) Properties.Resources.Browse2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetBrowseImage()
    {
      return (object) Properties.Resources.Browse;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetStartImage2()
    {
      return (object) Properties.Resources.Start2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetStartImage()
    {
      return (object) Properties.Resources.Start;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetStopImage2()
    {
      return (object) Properties.Resources.Stop2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetStopImage()
    {
      return (object) Properties.Resources.Stop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTriggerImage2()
    {
      return (object) Properties.Resources.Trigger2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTriggerImage()
    {
      return (object) Properties.Resources.Trigger;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetEditImage2()
    {
      return (object) Properties.Resources.Edit2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetEditImage()
    {
      return (object) Properties.Resources.Edit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDownloadImage2()
    {
      return (object) Properties.Resources.Download2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDownloadImage()
    {
      return (object) Properties.Resources.Download;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSubmitImage()
    {
      return (object) Properties.Resources.Submit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSubmit2Image()
    {
      return (object) Properties.Resources.Submit2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDiagnoseImage()
    {
      return (object) Properties.Resources.Diagnose;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetDiagnose2Image()
    {
      return (object) Properties.Resources.Diagnose2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetRefresh2Image()
    {
      return (object) Properties.Resources.Refresh2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetActivate2Image()
    {
      return (object) Properties.Resources.Activate2;
    }
  }
}
