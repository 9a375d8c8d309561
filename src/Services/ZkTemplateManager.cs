/*
 * Reads and writes one finger's template as a string for a user on machine number 1, calling the
 * device client late-bound through dynamic. Both methods use the client held by the shared
 * ZkDeviceManager, so the device must be connected first.
 */
namespace ZkSyncAgent.Services
{
    public class ZkTemplateManager
    {
        private readonly ZkDeviceManager _deviceManager;

        public ZkTemplateManager(ZkDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        // --- GET (Download) ---
        public string GetFingerprintTemplate(string enrollNumber, int fingerIndex)
        {
            // With no client there is nothing to query, so this returns the same empty string as a
            // failed read.
            if (_deviceManager.ZkemClient == null) return string.Empty;

            string tmpData = "";
            int tmpLength = 0;
            int flag = 1;

            // ZKEM method signature:
            // GetUserTmpExStr(int iMachineNumber, string sUserID, int iFingerIndex, out int iFlag, out string sTmpData, out int iTmpLength)
            if (_deviceManager.ZkemClient.GetUserTmpExStr(1, enrollNumber, fingerIndex, out flag, out tmpData, out tmpLength))
            {
                return tmpData;
            }

            return string.Empty;
        }

        // --- SET (Upload) ---
        public bool SetFingerprintTemplate(string enrollNumber, int fingerIndex, string tmpData)
        {
            // SetUserTmpExStr(int iMachineNumber, string sUserID, int iFingerIndex, int iFlag, string sTmpData)
            if (_deviceManager.ZkemClient.SetUserTmpExStr(1, enrollNumber, fingerIndex, 1, tmpData))
            {
                return true;
            }

            return false;
        }
    }
}
