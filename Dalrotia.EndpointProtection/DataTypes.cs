/*
 * Data types carried by the endpoint-protection contract, in their plainest form: the contract
 * only passes them around, so they hold no members yet.
 */
namespace Dalrotia.EndpointProtection
{
    public class RtpScanCounters
    {
    }

    public class ActionOnDetection
    {
    }

    public class RtpScanItem
    {
    }

    public class RtpFileAccessItem
    {
    }

    public class RemediationItem
    {
    }

    public class BehaviorDetection
    {
    }

    public class ArchivesSettings
    {
    }

    public class BehaviorExclusionItem
    {
    }

    public class AccessControlList
    {
    }

    public class ProtectedItem
    {
    }

    public class SentryProtectionAlert
    {
    }

    public class UsbDeviceItem
    {
    }

    public class ScanConfiguration
    {
    }

    public class FileItem
    {
    }

    public class MalwareItem
    {
    }

    public class ScanStatistic
    {
    }

    public class UpdateStatus
    {
    }
}
