using System.Threading.Tasks;

namespace audit_logs.Services.Interfaces
{
    /// <summary>
    /// Deep-copies an object through BSON; registered by AddAuditServices.
    /// </summary>
    public interface IDeepCopyService
    {
        Task<T> DeepCopyAsync<T>(T source);
    }
}
