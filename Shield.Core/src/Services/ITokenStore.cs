/*
 * Stored device credentials: SetDeviceToken supplies token, id, hostname and name together, while
 * each Update method changes a single value.
 */
namespace Shield.Core.Services;

public interface ITokenStore
{
    string? AccessToken { get; }
    bool IsEnrolled { get; }
    Guid? DeviceId { get; }
    string? DohHostname { get; }
    string? ChildName { get; }
    void SetDeviceToken(string deviceToken, Guid deviceId, string dohHostname, string childName);
    void UpdateDeviceToken(string deviceToken);
    void UpdateDohHostname(string dohHostname);
    void Clear();
}
