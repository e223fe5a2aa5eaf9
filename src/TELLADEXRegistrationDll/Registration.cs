namespace TELLADEX
{
  using System;
  using System.Text;
  using System.Security.Permissions;
  using System.Security.Cryptography;
  using Microsoft.Win32;
  
  // This class only stores, loads and validates reg codes stored in the HKLM registry. 
  // Writing to HKLM requires admin rights.
  
  public class Registration
  { 
    // The Registration Code is an 8 character serial followed by 8 characters derived from an md5 checksum of the AppName and serial

    string _appName = ""; // stores the name

    string _regCode = "";
    string _appData = "";

    DateTime _trialExpiresOn = DateTime.MinValue;
    
    public Registration(string appName) // stores the app name
    {
      _appName = appName;
    }

    public DateTime GetTrialExpiresOn()
    {
      this.LoadRegCode(true); // force reload each time
      return _trialExpiresOn;
    }

    public string GetRegCode()
    {
      this.LoadRegCode(true); // force reload each time
      
      // "TRIAL" is the trial marker, not a code, so callers get an empty string.
      if(_regCode == "TRIAL")
      {
        return "";
      } 
      else
      {
        return _regCode; 
      } 
    } 

    private void LoadRegCode()
    {
      this.LoadRegCode(false);
    }

    private void LoadRegCode(bool reload)
    {
      if(reload || _regCode == "")
      {      
        RegistryKey key = Registry.LocalMachine;
        RegistryKey subKeyRegCode = Registry.LocalMachine.OpenSubKey(@"Software\Fabrikam Tools\" + this._appName);
      
        // All settings are stored in the reg key of this app
        if(subKeyRegCode != null) 
        {
          _regCode = (string) subKeyRegCode.GetValue("RegCode");
          _appData = (string) subKeyRegCode.GetValue("AppData");          
          subKeyRegCode.Close();
        }
      
        if(_regCode == null || _regCode == "")
        {
          _regCode = ""; // no setting gets converted to empty
          // A missing code counts as expired two days ago, so IsTrialExpired reports true even
          // with its one day grace.
          _trialExpiresOn = System.DateTime.Now.AddDays(-2);
        }
        else
        {
          if(_regCode == "TRIAL")
          {
            // Load from appData
            if(_appData == "")
              _trialExpiresOn = System.DateTime.Now.AddDays(-2);
            else
            {
              // The password must stay "x" plus the app name, the same one InitTrialVersion
              // encrypts with.
              SymmetricEncryption packager = new SymmetricEncryption("x" + _appName);
              string appData = packager.Decrypt(_appData);

              // The plain text is "TRIAL" followed by the expiry ticks, as built in
              // InitTrialVersion, so skipping 5 characters leaves only the number.
              long expiresOnTicks = Convert.ToInt64(appData.Substring(5));
              _trialExpiresOn = new DateTime(expiresOnTicks);                            
            }
          }
        }
      }
    }

    public bool IsTrialVersion()
    {
      this.LoadRegCode(true); // force a reload
      return (_regCode == "TRIAL");
    }

    public bool IsTrialExpired()
    {
      this.LoadRegCode(true); // force a reload
      // A trial is set 30 days ahead, so an expiry more than 40 days away throws instead of
      // returning a result.
      if(_trialExpiresOn.Subtract(DateTime.Now).TotalDays > 40)
      {
        throw new ApplicationException("Invalid expiration date: " + _trialExpiresOn.ToShortDateString());
      }
      
      // Example: an expiry at noon on the 10th only reports expired after noon on the 11th.
      return (DateTime.Now > _trialExpiresOn.AddDays(1)); // Make a 24 hour grace period
    }

    public bool RegCodeIsValid()
    {
      this.LoadRegCode();
      return RegCodeIsValid(_regCode);
    }
    
    public bool RegCodeIsValid(string checkRegCode)
    {
      try
      {
        // Dashes and case are ignored. A null input throws here, and the catch turns that into
        // false.
        String regCode = checkRegCode.Replace("-", "").ToUpper();

        if(regCode.Length < 8)
        {
          return false;
        }
      
        String serial = regCode.Substring(0, 8);
 
        byte[] bytesToHash = ASCIIEncoding.ASCII.GetBytes("x" + this._appName + serial);
 
        byte[] hashedBytes = MD5.Create().ComputeHash(bytesToHash);
 
        StringBuilder shortKeyBuilder = new StringBuilder();
        shortKeyBuilder.Append(serial);
 
        for (int i = 0; i < 8; i++)
        {
          // 65 is "A", so each hash byte maps to a letter from A to Z; e.g. byte 200 gives 200 %
          // 26 = 18, which is "S".
          byte index = (byte)(65 + (hashedBytes[i] % 26));       
          // "O" and "I" are replaced because they are hard to read
          // note - since the "X" is always reused as a filler this does not increase the look up space
          if(index == 0x4F || index == 0x49) 
          {
            shortKeyBuilder.Append("X"); // unreadable 
          }
          else
          {
            shortKeyBuilder.Append((char)(index));
          }
        }
 
        // Only a 16 character code can match: the 8 character serial plus its 8 derived letters.
        return regCode == shortKeyBuilder.ToString().ToUpper();
      }
      catch
      {
        return false;
      }
    }

    public string GetRegistrationMessage()
    {
      this.LoadRegCode();
      
      if(this.IsTrialVersion())
      {
        // Reload once....
        this.LoadRegCode(true);
      }
      
      if(this.IsTrialVersion())
      {
        if(this.IsTrialExpired())
        {
          return "The trial version has expired.";
        }
        else
        {
          return "TRIAL VERSION expires on " + _trialExpiresOn.ToShortDateString();
        }
      }
      else
      {
        if(this.RegCodeIsValid(_regCode))
        {
          return "";
        }
        else
        {
          return "An invalid registration code has been entered.";
        }
      }
    }

    public void Register(string saveRegCode) // stores the code in the registry, called by actual programs and the registration screen
    {
      // Only codes that pass validation are stored. The code is saved as given, dashes included,
      // because validation normalizes it on each check.
      if(!RegCodeIsValid(saveRegCode))
      {
        throw new ApplicationException("Invalid registration code");
      }
      
      _regCode = saveRegCode;
      
      RegistryKey HKLM = Registry.LocalMachine;
      RegistryKey subHKLM = HKLM.OpenSubKey(@"SOFTWARE\Fabrikam Tools", true);
      if(subHKLM == null)
      {
        subHKLM = HKLM.CreateSubKey(@"SOFTWARE\Fabrikam Tools", RegistryKeyPermissionCheck.ReadWriteSubTree);
      }
      
      RegistryKey subKeyRegCode = subHKLM.OpenSubKey(_appName, true);      
      if(subKeyRegCode == null)
      {
        subKeyRegCode = subHKLM.CreateSubKey(_appName, RegistryKeyPermissionCheck.ReadWriteSubTree);
      }
      
      subKeyRegCode.SetValue("RegCode", _regCode);
      subKeyRegCode.Close();
      subHKLM.Close();
      
      Registry.LocalMachine.Flush();
    }

    [SecurityPermission(SecurityAction.Demand)]
    public void InitTrialVersion() 
    {
      string appData = "TRIAL";
      DateTime expiresOn = System.DateTime.Now.AddDays(30);
      
      string plainAppData = "TRIAL" + expiresOn.Ticks;
      SymmetricEncryption cypher = new SymmetricEncryption("x" + _appName);
      string encAppData = cypher.Encrypt(plainAppData);

      RegistryKey HKLM = Registry.LocalMachine;
      RegistryKey subHKLM = HKLM.OpenSubKey(@"SOFTWARE\Fabrikam Tools", true);
      if(subHKLM == null)
      {
        subHKLM = HKLM.CreateSubKey(@"SOFTWARE\Fabrikam Tools", RegistryKeyPermissionCheck.ReadWriteSubTree);
      }
      
      RegistryKey subKeyRegCode = subHKLM.OpenSubKey(_appName, true);      
      if(subKeyRegCode == null)
      {
        subKeyRegCode = subHKLM.CreateSubKey(_appName, RegistryKeyPermissionCheck.ReadWriteSubTree);
      }

      string oldRegCode = (string) subKeyRegCode.GetValue("RegCode");      
      subKeyRegCode.SetValue("RegCode", appData);
      string oldAppData = (string)subKeyRegCode.GetValue("AppData");
      
      // AppData is written only when empty, so a repeat call never extends an existing trial,
      // while RegCode is always set back to the marker.
      if(oldAppData == null || oldAppData == "")
      {
        subKeyRegCode.SetValue("AppData", encAppData);
      }
      subKeyRegCode.Close();
      subHKLM.Close();
      
      Registry.LocalMachine.Flush();
    }
  }
}
