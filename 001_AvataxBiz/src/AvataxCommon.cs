/*
 * Builds an AvaTax REST client from stored settings, choosing Production or Sandbox and either
 * user/password or account/licence-key security.
 */
using System;
using System.Reflection;
using Avalara.AvaTax.RestClient;
using Valrabex.Common;
using Valrabex.AvataxLogic.Models;

namespace Avatax.Biz
{
    // AvataxCommon Class
    // Common functions for AvaTax data integration.

    public class AvataxCommon
    {
        // Creates and returns an instance of the AvaTax RestClient.
        //
        public static FunctionResult AvataxClientGet(AvataxSettings avataxSettings)
        {
            var fr = new FunctionResult();

            try
            {
                AvaTaxEnvironment avataxEnv;
                if (avataxSettings.Environment == Models.AvataxSettingsModel.EnvironmentEnum.Production)
                    avataxEnv = AvaTaxEnvironment.Production;
                else
                    avataxEnv = AvaTaxEnvironment.Sandbox;
                

                // The client identifies itself with this app name, the executing assembly's
                // version and the machine name.
                AvaTaxClient avataxClient = new AvaTaxClient("RentevioAvataxWebUI", Assembly.GetExecutingAssembly().GetName().Version.ToString(), System.Environment.MachineName, avataxEnv, null);

                if (avataxSettings.SecurityType == Models.AvataxSettingsModel.SecurityTypeEnum.ByUserPassword)
                    avataxClient.WithSecurity(avataxSettings.UserName, avataxSettings.Password);
                else
                    avataxClient.WithSecurity(Convert.ToInt32(avataxSettings.AccountId), avataxSettings.LicenseKey);


                fr.SetSucceed(avataxClient);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                // The failure is logged and returned as a new FunctionResult built from the
                // exception.
                return new FunctionResult(ex);
            }
        }



    }
}
