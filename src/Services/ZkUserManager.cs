/*
 * Reads, deletes and writes user records on an attendance device through the dynamic client that
 * the ZkDeviceManager holds. Each method gets that client and returns an empty list or false when
 * there is none. Otherwise it pauses the device for its work and re-enables it in a finally block,
 * even when a step throws. Deletes and writes refresh the device data only when the call succeeds.
 */
using System;
using System.Collections.Generic;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    public class ZkUserManager
    {
        /// <summary>
        /// The client is read from here on every call, so each method uses whatever client the
        /// manager holds at that moment.
        /// </summary>
        private readonly ZkDeviceManager _deviceManager;

        public ZkUserManager(ZkDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public List<UserInfo> GetAllUsers()
        {
            List<UserInfo> users = new List<UserInfo>();
            dynamic zkem = _deviceManager.ZkemClient;
            
            // With no client, nothing is paused, and callers get the same empty list as from a
            // device with no users.
            if (zkem == null) return users;

            Console.WriteLine("Fetching users...");

            try
            {
                zkem.EnableDevice(1, false);
                zkem.ReadAllUserID(1);
                zkem.ReadAllTemplate(1);

                string sdwEnrollNumber = "";
                string sName = "";
                string sPassword = "";
                int iPrivilege = 0;
                bool bEnabled = false;

                // Each call fills the out values with the next user record and returns false once
                // none remain, which ends the loop.
                while (zkem.SSR_GetAllUserInfo(1, out sdwEnrollNumber, out sName, out sPassword, out iPrivilege, out bEnabled))
                {
                    // Clean up name if needed (remove null terminators)
                    if (sName.Contains("\0")) sName = sName.Split('\0')[0];

                    string sCardNo = "";
                    // The card number is read straight after each record, so it belongs to the
                    // user just returned.
                    zkem.GetStrCardNumber(out sCardNo);

                    users.Add(new UserInfo
                    {
                        EnrollNumber = sdwEnrollNumber,
                        Name = sName,
                        Password = sPassword,
                        Privilege = iPrivilege,
                        Enabled = bEnabled,
                        CardNumber = sCardNo
                    });
                }
                Console.WriteLine($"Fetched {users.Count} users.");
            }
            catch (Exception ex)
            {
                // After an exception, the users gathered so far are still returned, so callers
                // cannot tell a partial list from a full one.
                Console.WriteLine("Error fetching users: " + ex.Message);
            }
            finally
            {
                zkem.EnableDevice(1, true);
            }
            return users;
        }

        public bool DeleteUser(string enrollNumber)
        {
            dynamic zkem = _deviceManager.ZkemClient;
            if (zkem == null) return false;
            
            try 
            {
                zkem.EnableDevice(1, false);
                // If the delete fails, the refresh is skipped and the method falls through to
                // return false.
                if (zkem.SSR_DeleteEnrollData(1, enrollNumber, 12))
                {
                    // The refresh runs before the finally block re-enables the device.
                    zkem.RefreshData(1);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Delete error: " + ex.Message);
            }
            finally
            {
                zkem.EnableDevice(1, true);
            }
            return false;
        }

        public bool SetUserInfo(UserInfo user)
        {
             dynamic zkem = _deviceManager.ZkemClient;
             if (zkem == null) return false;

             try
             {
                 zkem.EnableDevice(1, false);
                 // The card number set here is written with the user record by the next call.
                 zkem.SetStrCardNumber(user.CardNumber);
                 if (zkem.SSR_SetUserInfo(1, user.EnrollNumber, user.Name, user.Password, user.Privilege, user.Enabled))
                 {
                     zkem.RefreshData(1);
                     return true;
                 }
             }
             catch (Exception ex)
             {
                 // Errors are only logged, so callers see false, the same as a refused write.
                 Console.WriteLine("Update error: " + ex.Message);
             }
             finally
             {
                 zkem.EnableDevice(1, true);
             }
             return false;
        }
    }
}
