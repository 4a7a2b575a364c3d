/*
 * Supporting types for the main form: small holder classes that capture a group name, an index and
 * the form itself, so that LocalThreadEx or LocalThread can later be called with no arguments. It
 * also holds the flag, enum and struct layout that describe a shell file operation, and static
 * one-line helpers. Each helper casts an object argument to a Windows Forms or file type, then
 * sets a property, attaches a handler or reads a value. Outside the form, ComboBoxItem pairs
 * display text with a value, and RegistryNode with its list of RegistrySubNodes holds a settings
 * tree of credentials, linking attributes and sync switches, with defaults filled in at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace GalmeTec
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds one group name so several LocalThreadExClosure instances can share it; a change to
        /// groupName is seen by every closure pointing at this instance when it next runs.
        /// </summary>
        private sealed class GroupClosure
        {
            public string groupName;
        }

        /// <summary>
        /// Bundles an index, a shared group holder and the form so LocalThreadEx can be invoked
        /// through a method that takes no parameters.
        /// </summary>
        private sealed class LocalThreadExClosure
        {
            public GroupClosure group;

            public int adIndex;

            public Form1 owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void InvokeLocalThreadEx()
            {
                // ListLocalAD, currentInstance and groupName are read when this runs, not when the
                // closure is filled, so later changes to those fields are picked up.
                owner.LocalThreadEx(owner.ListLocalAD, adIndex, owner.currentInstance, group.groupName);
            }
        }

        /// <summary>
        /// Same pattern as LocalThreadExClosure, but the path is stored directly in the closure
        /// rather than in a shared holder.
        /// </summary>
        private sealed class LocalThreadClosure
        {
            public string localADPath;

            public int adIndex;

            public Form1 owner;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void InvokeLocalThread()
            {
                // totalUsersSync is passed by ref, so LocalThread writes straight into the form's
                // own field, and two closures running at once act on that same field.
                owner.LocalThread(owner.ListLicensing, adIndex, localADPath, ref owner.totalUsersSync);
            }
        }

        /// <summary>
        /// Bit flags combined with OR, e.g. FOF_SILENT | FOF_NOCONFIRMATION gives 4 + 16 = 20; the
        /// ushort backing fits the 16-bit flags field of the native shell structure.
        /// </summary>
        [Flags]
        public enum FileOperationFlags : ushort
        {
            FOF_SILENT = 4,
            FOF_NOCONFIRMATION = 16,
            FOF_ALLOWUNDO = 64,
            FOF_SIMPLEPROGRESS = 256,
            FOF_NOERRORUI = 1024,
            FOF_WANTNUKEWARNING = 16384
        }

        /// <summary>
        /// Operation codes for wFunc; exactly one is chosen per operation, unlike the flags above.
        /// </summary>
        public enum FileOperationType : uint
        {
            FO_MOVE = 1u,
            FO_COPY = 2u,
            FO_DELETE = 3u,
            FO_RENAME = 4u
        }

        /// <summary>
        /// Fields are laid out in declaration order to match the native shell structure, and
        /// CharSet.Auto marshals the strings as Unicode on current Windows, so field order and
        /// types must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;

            [MarshalAs(UnmanagedType.U4)]
            public FileOperationType wFunc;

            public string pFrom;

            public string pTo;

            public FileOperationFlags fFlags;

            /// <summary>
            /// Marshaled as a 4-byte Win32 BOOL rather than a one-byte bool, keeping the native
            /// field size.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;

            public IntPtr hNameMappings;

            public string lpszProgressTitle;
        }

        /// <summary>
        /// Each helper below casts its object argument to the needed type, throwing
        /// InvalidCastException for a wrong type and NullReferenceException for a null target on
        /// the member access.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlAnchor(object c, AnchorStyles e)
        {
            ((Control)c).Anchor = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSyncIconResource()
        {
            return Properties.Resources.IAMsync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetAutoScaleDimensions(object c, SizeF e)
        {
            ((ContainerControl)c).AutoScaleDimensions = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetAutoScaleMode(object c, AutoScaleMode e)
        {
            ((ContainerControl)c).AutoScaleMode = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetFormClientSize(object c, Size e)
        {
            ((Form)c).ClientSize = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetControlCollection(object c)
        {
            return ((Control)c).Controls;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetFormBorderStyle(object c, FormBorderStyle e)
        {
            ((Form)c).FormBorderStyle = e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlName(object c, object e)
        {
            ((Control)c).Name = (string)e;
        }

        /// <summary>
        /// Uses +=, so calling this twice registers the handler twice and it then runs twice per
        /// event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddFormClosingHandler(object c, object e)
        {
            ((Form)c).FormClosing += (FormClosingEventHandler)e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddFormShownHandler(object c, object e)
        {
            ((Form)c).Shown += (EventHandler)e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddControlMoveHandler(object c, object e)
        {
            ((Control)c).Move += (EventHandler)e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResumeControlLayout(object c, bool e)
        {
            ((Control)c).ResumeLayout(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PerformControlLayout(object c)
        {
            ((Control)c).PerformLayout();
        }

        /// <summary>
        /// The cast means this only works on components that implement ISupportInitialize.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EndComponentInit(object c)
        {
            ((ISupportInitialize)c).EndInit();
        }

        /// <summary>
        /// Same effect as ResumeControlLayout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResumeControlLayoutCopy(object c, bool e)
        {
            ((Control)c).ResumeLayout(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PerformControlLayoutCopy(object c)
        {
            ((Control)c).PerformLayout();
        }

        /// <summary>
        /// The value comes from FileSystemInfo, so FileInfo and DirectoryInfo objects both work
        /// here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetLastWriteTimeUtc(object c)
        {
            return ((FileSystemInfo)c).LastWriteTimeUtc;
        }
    }

    /// <summary>
    /// ComboBox item whose ToString supplies the shown text, while Value carries a separate string
    /// alongside it.
    /// </summary>
    public class ComboBoxItem
    {
        private string itemText;

        private string itemValue;

        public string Text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return itemText;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                itemText = value;
            }
        }

        public string Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return itemValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                itemValue = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            // Returns null when Text was never set.
            return Text;
        }
    }

    /// <summary>
    /// String fields default to empty text, and AttSyncEnabled, ObjSyncCreateEnabled and
    /// PasswordSyncEnabled default to true; the other bools and ints start at false and zero,
    /// except SyncInterval.
    /// </summary>
    public class RegistryNode
    {
        public string AttSyncDate = "";

        public bool AttSyncEnabled = true;

        public string CloudAdmin = "";

        public string CloudDomain = "";

        public string CloudPassword = "";

        public int CloudSSL;

        public string ContactLinkingAttribute = "";

        public string GroupLinkingAttribute = "";

        public string LocalAdmin = "";

        /// <summary>
        /// Unlike the other fields this array has no initializer, so it stays null until assigned,
        /// and indexing it before then throws NullReferenceException.
        /// </summary>
        public string[] LocalADRoot;

        public string LocalDomain = "";

        public string LocalPassword = "";

        public int LocalSSL;

        public string LogFolder = "";

        public int LogType;

        public bool ObjSyncCreateEnabled = true;

        public string ObjSyncCreateRegex = "";

        public bool ObjSyncDeleteEnabled;

        public bool PasswordSyncEnabled = true;

        public int PushType;

        public string PushURL = "";

        public string SecurityKey = "";

        /// <summary>
        /// The only numeric setting with a non-zero default.
        /// </summary>
        public int SyncInterval = 5;

        public bool TriggerADSync;

        public bool TriggerPasswordSync;

        public string UniversalGroupDN = "";

        public string UserLinkingAttribute = "";

        public string PasswordSyncAttribute = "";

        /// <summary>
        /// Starts as an empty list, so it can be iterated or appended to without a null check; each
        /// entry is one RegistrySubNodes.
        /// </summary>
        public List<RegistrySubNodes> CloudADRoot = new List<RegistrySubNodes>();
    }

    /// <summary>
    /// One named cloud root with its default suffix and OU paths for contacts, groups and users;
    /// every field starts as empty text rather than null.
    /// </summary>
    public class RegistrySubNodes
    {
        public string Name = "";

        public string CloudADRoot = "";

        public string DefaultSuffix = "";

        public string CloudOUContacts = "";

        public string CloudOUGroups = "";

        public string CloudOUUsers = "";
    }
}
