// Stand-in for System.Management (WMI) off Windows: WMI is a Windows service,
// and Mono's System.Management is empty. Only what EASLInfo calls is here;
// Win32_Processor is answered from lscpu, any other class with no objects.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Management
{
  public class ManagementObject
  {
    Dictionary<string, object> properties = new Dictionary<string, object>();

    public object this[string propertyName]
    {
      get { return properties[propertyName]; }
      set { properties[propertyName] = value; }
    }
  }

  public class ManagementObjectCollection : List<ManagementObject>
  {
  }

  public class ManagementObjectSearcher
  {
    string className;

    //query such as "select * from Win32_Processor"
    public ManagementObjectSearcher(string queryString)
    {
      string[] words = queryString.Trim().Split(' ');
      // Takes the last word as the class, so a where clause is misread; WMI parses the whole
      // query.
      className = words[words.Length - 1];
    }

    public ManagementObjectCollection Get()
    {
      ManagementObjectCollection result = new ManagementObjectCollection();
      if (!className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
        return result;
      ProcessStartInfo info = new ProcessStartInfo("lscpu");
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.EnvironmentVariables["LC_ALL"] = "C";
      using (Process lscpu = Process.Start(info))
      {
        string line;
        while ((line = lscpu.StandardOutput.ReadLine()) != null)
        {
          line = line.Trim();
          if (!line.StartsWith("Model name:"))
            continue;
          ManagementObject processor = new ManagementObject();
          processor["Name"] = line.Substring("Model name:".Length).Trim();
          result.Add(processor);
        }
        lscpu.WaitForExit();
      }
      return result;
    }
  }
}
