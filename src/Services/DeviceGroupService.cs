using System.Collections.Generic;
using System.Threading.Tasks;
using JalsaVia.Models;

namespace JalsaVia.Services
{
    /// <summary>
    /// The dashboard's device add, edit and delete, kept in Crew for the session's
    /// active company; a deleted device also leaves this PC's lists.
    /// </summary>
    public class DeviceGroupService
    {
        private readonly ApiClient _api;
        private readonly AuthSession _session;

        public DeviceGroupService(ApiClient api, AuthSession session)
        {
            _api = api;
            _session = session;
        }

        /// <summary>
        /// The company is the session's, as it was when this service was constructed.
        /// </summary>
        public Task<Device> AddDeviceAsync(Device device) => _api.AddDeviceAsync(_session.CompanyId, device);

        public Task UpdateDeviceAsync(Device device) => _api.UpdateDeviceAsync(_session.CompanyId, device);

        public async Task DeleteDeviceAsync(Device device)
        {
            // The device is marked deleted only after Crew accepts the delete. A throw here leaves
            // it in this PC's lists.
            await _api.DeleteDeviceAsync(_session.CompanyId, device.Id);
            LocallyDeletedDeviceStore.MarkDeleted(device.Id);
        }

        /// <summary>Crew keeps every company's device list; there is no table to create.</summary>
        public Task EnsureTableAsync() => Task.CompletedTask;

        /// <summary>Crew's employees of the company, the users the devices are mapped to.</summary>
        public Task<List<CrewEmployee>> GetFetchedUsersFromControllerAsync() => _api.GetEmployeesAsync(_session.CompanyId);
    }
}
