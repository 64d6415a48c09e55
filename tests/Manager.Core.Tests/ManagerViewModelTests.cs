/*
 * Checks that building the manager sets it as Instance and makes one item per catalog entry, in
 * catalog order, with studio starting as Multi and the others as NotInstalled.
 */
using System.Linq;
using Manager.Core.Models;
using Manager.Core.ViewModels;
using Xunit;

namespace Manager.Core.Tests
{
    public class ManagerViewModelTests : ManagerTests
    {
        [Fact]
        public void StartMakesOneResolvedItemPerCatalogEntry()
        {
            var manager = new ManagerViewModel();

            Assert.Same(manager, ManagerViewModel.Instance);
            Assert.Equal(new[] { "planner", "notes", "studio" }, manager.Softwares.Select(s => s.Name));
            Assert.Equal(new[] { EStatus.NotInstalled, EStatus.NotInstalled, EStatus.Multi }, manager.Softwares.Select(s => s.Status).ToArray());
        }
    }
}
