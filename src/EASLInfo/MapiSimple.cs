using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Win32Mapi
{
  //use this class to send an email message through Simple MAPI (MAPI32.DLL):
  //log on, add recipients and attachments, send, log off
  public class Mapi
  {
    /// <summary>
    /// Zero until Logon succeeds. Send passes it as it stands, and with MAPI_LOGON_UI in its flags
    /// MAPI may then open a session of its own.
    /// </summary>
    IntPtr session = IntPtr.Zero;
    int error = 0;   //MAPI's last answer
    List<MapiRecipDesc> recips = new List<MapiRecipDesc>();
    List<MapiFileDesc> files = new List<MapiFileDesc>();

    const int MAPI_LOGON_UI = 0x1;
    const int MAPI_DIALOG = 0x8;
    const int MAPI_TO = 1;
    const int MAPI_CC = 2;

    //MAPI's answers, by their number
    static string[] errors = {
      "OK", "User abort", "General MAPI failure", "MAPI login failure",
      "Disk full", "Insufficient memory", "Access denied", "Unknown error",
      "Too many sessions", "Too many files were specified", "Too many recipients were specified",
      "Attachment not found", "Attachment open failure", "Attachment write failure",
      "Unknown recipient", "Bad recipient type", "No messages", "Invalid message",
      "Text too large", "Invalid session", "Type not supported", "Ambiguous recipient",
      "Message in use", "Network failure", "Invalid edit fields", "Invalid recipients",
      "Not supported" };

    //open the session that Send uses; hwnd is the parent of MAPI's dialogs
    public void Logon(IntPtr hwnd)
    {
      // MAPI writes the handle through the ref. The answer is kept so Error() can word it later.
      error = MAPILogon(hwnd, null, null, MAPI_LOGON_UI, 0, ref session);
    }

    public void Logoff()
    {
      if (session != IntPtr.Zero)
      {
        MAPILogoff(session, IntPtr.Zero, 0, 0);
        // Reset so that a second Logoff, or a Logoff without Logon, makes no call into MAPI.
        session = IntPtr.Zero;
      }
    }

    //addr may be null: MAPI then resolves the name
    public void AddRecip(string name, string addr, bool cc)
    {
      MapiRecipDesc recip = new MapiRecipDesc();
      recip.recipClass = cc ? MAPI_CC : MAPI_TO;
      recip.name = name;
      recip.address = addr;
      recips.Add(recip);
    }

    public void Attach(string path)
    {
      MapiFileDesc file = new MapiFileDesc();
      file.path = path;
      files.Add(file);
    }

    //send one message to every recipient with every attachment;
    //position: where each attachment goes in the text (-1: not in the text)
    public bool Send(string subject, string text, int position)
    {
      MapiMessage message = new MapiMessage();
      message.subject = subject;
      message.noteText = text;
      message.recipCount = recips.Count;
      message.recips = ToUnmanaged(recips);
      // MapiFileDesc is a class, so this sets position on the listed objects themselves, and every
      // attachment gets the same place.
      foreach (MapiFileDesc file in files)
        file.position = position;
      message.fileCount = files.Count;
      message.files = ToUnmanaged(files);
      // MAPI_LOGON_UI | MAPI_DIALOG is 0x9. The message is shown for the user to edit and send, so
      // error can be 1 (User abort).
      error = MAPISendMail(session, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
      // Freed only after MAPISendMail returns, because MAPI reads these blocks during the call.
      FreeUnmanaged(message.recips, recips);
      FreeUnmanaged(message.files, files);
      return error == 0;
    }

    //MAPI's last answer in words
    public string Error()
    {
      // The table index is MAPI's code, so its order must not change. It holds codes 0 to 26, and
      // 27 gives "MAPI error [27]".
      if (error < 0 || error >= errors.Length)
        return "MAPI error [" + error.ToString() + "]";
      return errors[error];
    }

    /// <summary>
    /// The structs are laid out back to back, so with size 40 the third one starts at block + 80.
    /// The caller must free the block with FreeUnmanaged over the same list, because the strings
    /// inside are allocated too.
    /// </summary>
    static IntPtr ToUnmanaged<T>(List<T> items)
    {
      int size = Marshal.SizeOf(typeof(T));
      IntPtr block = Marshal.AllocHGlobal(size * items.Count);
      for (int i = 0; i < items.Count; i++)
        Marshal.StructureToPtr(items[i], block + i * size, false);
      return block;
    }

    static void FreeUnmanaged<T>(IntPtr block, List<T> items)
    {
      int size = Marshal.SizeOf(typeof(T));
      for (int i = 0; i < items.Count; i++)
        Marshal.DestroyStructure(block + i * size, typeof(T));
      Marshal.FreeHGlobal(block);
    }

    [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
    static extern int MAPILogon(IntPtr hwnd, string profileName, string password, int flags, int reserved, ref IntPtr session);

    [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
    static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

    [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
    static extern int MAPILogoff(IntPtr session, IntPtr hwnd, int flags, int reserved);
  }

  //Simple MAPI's structures as Windows lays them out: ULONG is 32 bits,
  //pointers and handles are pointer-sized
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  class MapiMessage
  {
    /// <summary>
    /// Fields must keep this order and these sizes to match MAPI's structure.
    /// </summary>
    public int reserved;
    public string subject;
    public string noteText;
    public string messageType;
    public string dateReceived;
    public string conversationID;
    public int flags;
    public IntPtr originator;
    public int recipCount;
    public IntPtr recips;
    public int fileCount;
    public IntPtr files;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  class MapiRecipDesc
  {
    public int reserved;
    public int recipClass;   //MAPI_TO or MAPI_CC
    public string name;
    public string address;
    public int eIDSize;
    public IntPtr entryID;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  class MapiFileDesc
  {
    public int reserved;
    public int flags;
    public int position;
    public string path;
    public string name;
    public IntPtr type;
  }
}
