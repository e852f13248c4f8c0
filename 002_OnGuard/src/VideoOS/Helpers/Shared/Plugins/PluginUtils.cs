/*
 * Reads a per-plugin UseNewIds flag from the 32-bit view of the local machine registry, under the
 * ACM server plugins key.
 */
using System;
using System.Collections.Concurrent;
using Milestone.DotNet.Logging;
using Microsoft.Win32;

namespace VideoOS.Helpers.Shared.Plugins
   {
   public static class PluginUtils
      {
      public static bool getUsingNewIds(string pluginKeyName,out bool usingNewIds)
         {
         // The out value starts true and is overwritten only on success, so every false return
         // leaves usingNewIds true.
         usingNewIds = true;
         if(string.IsNullOrWhiteSpace(pluginKeyName))
            {
            Logger.Error("PluginUtils.getUsingNewIds() - Failed to open base key.");
            return false;
            }
         try
            {
            // Registry32 selects the 32-bit view, which on 64-bit Windows is the WOW6432Node
            // branch.
            using(RegistryKey oBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
               {
               if(null == oBaseKey)
                  {
                  Logger.Error("PluginUtils.getUsingNewIds() - Failed to open base key.");
                  return false;
                  }
               string strPluginKey = string.Format(@"Software\VideoOS\ServiceHost\ACMServer\Plugins\{0}", pluginKeyName);
               using(RegistryKey oPluginKey = oBaseKey.OpenSubKey(strPluginKey))
                  {
                  if(null == oPluginKey)
                     {
                     Logger.Error("PluginUtils.getUsingNewIds() - Failed to open plugin key = \"{0}\".", strPluginKey);
                     return false;
                     }
                  object oValue = oPluginKey.GetValue("UseNewIds");
                  // Gives true only for a value equal to 1, and false when the value is missing. A
                  // value that is not a 32-bit integer makes the cast throw, and the catch turns
                  // that into a false return.
                  usingNewIds = (null != oValue) && (1 == (Int32)oValue);
                  return true;
                  }
               }
            }
         catch(Exception e)
            {
            Logger.Error(e, "PluginUtils.getUsingNewIds()");
            return false;
            }
         }
      #region Properties
      private static ILog Logger { get { return s_oLogger; } }
      #endregion

      #region Private Data Members
      private static ILog s_oLogger = LogManager.GetLogger(typeof(PluginUtils));
      #endregion
      }
   }
