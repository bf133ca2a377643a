using System.Threading.Tasks;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Parametrization;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoControlesTests : RoTestBase
    {
        private readonly IRoControlesApplicationService _service;

        public RoControlesTests()
        {
            _service = Resolve<IRoControlesApplicationService>();
        }

        [Fact]
        public async Task Created_control_is_listed()
        {
            await _service.CreateOrUpdateControl(new RoControlEditInput { Code = "C-1", Nombre = "Backups", Organizaciones = new[] { 1 } });

            var list = await _service.GetControlesForList(new NamePagedSortedAndFilteredWithShowDeletedItemsInputDto { MaxResultCount = 10 });

            Assert.Equal(1, list.TotalCount);
            Assert.Equal("C-1", list.Items[0].Code);
            Assert.Equal("Backups", list.Items[0].Name);
            Assert.Equal("DIS-0001", list.Items[0].DisenhoCode);
        }
    }
}
