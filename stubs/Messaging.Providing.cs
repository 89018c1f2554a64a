// Stand-in for the messaging library's list of the device's message sources.
namespace Messaging.Providing
{
    public enum MessageProviderSources
    {
        AuditLog,
        Telemetry,
    }
}
