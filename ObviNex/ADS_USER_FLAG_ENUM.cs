#pragma warning disable 1591
using Microsoft.Win32;
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.ServiceProcess;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
namespace ObviNex {
  /// <summary>
  /// Each member is a single bit, so values combine with bitwise OR and are tested with HasFlag.
  /// </summary>
  [FlagsAttribute()]
internal enum ADS_USER_FLAG_ENUM {
    /// <summary>
    /// Values match the Active Directory userAccountControl bits and must not be renumbered.
    /// </summary>
    ADS_UF_PASSWD_NOTREQD = 0x0020,
    ADS_UF_NORMAL_ACCOUNT = 0x0200,
    ADS_UF_DONT_EXPIRE_PASSWD = 0x10000, 
  }
}
