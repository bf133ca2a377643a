// Stand-in for Abp.ZeroCore (not served here): ISettingStore keeping settings in the Setting table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Configuration
{
    /// <summary>Each call joins or starts a unit of work and saves at once (visible to later reads in an outer one).</summary>
    public class SettingStore : ISettingStore
    {
        private readonly IRepository<Setting, long> _settingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SettingStore(IRepository<Setting, long> settingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _settingRepository = settingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// No call switches the unit of work's tenant or turns off the MayHaveTenant filter;
        /// Abp.ZeroCore's SettingStore does both around each query.
        /// </summary>
        public SettingInfo GetSettingOrNull(int? tenantId, long? userId, string name) =>
            InUnitOfWork(() => ToInfo(_settingRepository.FirstOrDefault(Is(tenantId, userId, name))));

        public List<SettingInfo> GetAllList(int? tenantId, long? userId) =>
            InUnitOfWork(() => _settingRepository.GetAllList(s => s.TenantId == tenantId && s.UserId == userId).Select(ToInfo).ToList());

        public void Create(SettingInfo setting) =>
            InUnitOfWork(() => _settingRepository.Insert(new Setting { TenantId = setting.TenantId, UserId = setting.UserId, Name = setting.Name, Value = setting.Value }));

        public void Update(SettingInfo setting) => InUnitOfWork(() =>
        {
            var entity = _settingRepository.FirstOrDefault(Is(setting.TenantId, setting.UserId, setting.Name));
            if (entity != null)
            {
                entity.Value = setting.Value;
            }
            return entity;
        });

        public void Delete(SettingInfo setting) => InUnitOfWork(() =>
        {
            _settingRepository.Delete(Is(setting.TenantId, setting.UserId, setting.Name));
            return setting;
        });

        public Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name) => Task.FromResult(GetSettingOrNull(tenantId, userId, name));

        public Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId) => Task.FromResult(GetAllList(tenantId, userId));

        public Task CreateAsync(SettingInfo setting) => Run(() => Create(setting));

        public Task UpdateAsync(SettingInfo setting) => Run(() => Update(setting));

        public Task DeleteAsync(SettingInfo setting) => Run(() => Delete(setting));

        private T InUnitOfWork<T>(Func<T> work)
        {
            using (var unitOfWork = _unitOfWorkManager.Begin())
            {
                var result = work();
                _unitOfWorkManager.Current.SaveChanges();
                unitOfWork.Complete();
                return result;
            }
        }

        private static Task Run(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        private static Expression<Func<Setting, bool>> Is(int? tenantId, long? userId, string name) =>
            s => s.TenantId == tenantId && s.UserId == userId && s.Name == name;

        private static SettingInfo ToInfo(Setting s) => s == null ? null : new SettingInfo(s.TenantId, s.UserId, s.Name, s.Value);
    }
}
