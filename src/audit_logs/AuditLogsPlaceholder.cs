/*
 * Declares an empty class with no members or behaviour.
 */
namespace audit_logs
{
    public class AuditLogsPlaceholder
    {

    }
}
