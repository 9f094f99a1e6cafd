using System;

namespace Win32Mapi
{
  //use this class to store information about an email message
  //this might be things like the date received, who sent it and the subject
  public class MailEnvelop
  {
    /// <summary>
    /// Plain data holders with public fields. Nothing in this file fills or checks them.
    /// </summary>
    public string id;
    public DateTime date;
    public string from;
    public string subject;
    public bool unread;
    public int atts;   //how many attachments
  }

  //use this class to keep track of attachments on an email message
  public class MailAttach
  {
    public int position;  //which attachment is this
    public string path;   //where it was saved on disk
    public string name;   //what's its name
  }

}
