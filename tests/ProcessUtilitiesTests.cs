using System;
using System.IO;
using Garrezo.ProcessUtilities;
using Xunit;

namespace Garrezo.Tests
{
    public class ProcessUtilitiesTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "ProcessList_" + Guid.NewGuid().ToString("N") + ".xml");

        private const string ProcessListXml =
            "<ArrayOfProcessInformation xmlns=\"http://schemas.datacontract.org/2004/07/Garrezo.ProcessUtilities\">" +
            "<ProcessInformation><Description>Indexes files</Description><DisplayName>Search Indexer</DisplayName>" +
            "<ProcessName>GarrezoTestNoSuchService</ProcessName><ProcessTargetState>ProcessTargetStateRunning</ProcessTargetState>" +
            "<ProcessType>ProcessTypeService</ProcessType></ProcessInformation>" +
            "<ProcessInformation><Description>Defragments disks</Description><DisplayName>Defrag</DisplayName>" +
            "<ProcessName>\\Microsoft\\Windows\\Defrag\\ScheduledDefrag</ProcessName><ProcessTargetState>ProcessTargetStateSuspended</ProcessTargetState>" +
            "<ProcessType>ProcessTypeTask</ProcessType></ProcessInformation>" +
            "</ArrayOfProcessInformation>";

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void LoadProcessListReadsServicesAndTasksFromXml()
        {
            File.WriteAllText(_file, ProcessListXml);
            var manager = new ProcessManager();
            manager.LoadProcessList(_file);

            Assert.Equal(2, manager.Processes.Count);
            ProcessInformation service = manager.Processes[0];
            Assert.Equal("Search Indexer", service.DisplayName);
            Assert.Equal("GarrezoTestNoSuchService", service.ProcessName);
            Assert.Equal(ProcessInformation.ProcessTypeEnum.ProcessTypeService, service.ProcessType);
            Assert.Equal(ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateRunning, service.ProcessTargetState);
            ProcessInformation task = manager.Processes[1];
            Assert.Equal(@"\Microsoft\Windows\Defrag\ScheduledDefrag", task.ProcessName);
            Assert.Equal(ProcessInformation.ProcessTypeEnum.ProcessTypeTask, task.ProcessType);
            Assert.Equal(ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateSuspended, task.ProcessTargetState);
        }

        [Fact]
        public void LoadProcessListReportsAFileThatIsNotAProcessList()
        {
            File.WriteAllText(_file, "<ArrayOfProcessInformation xmlns=\"http://schemas.datacontract.org/2004/07/Garrezo.ProcessUtilities\"><ProcessInformation>");
            var manager = new ProcessManager();

            Exception ex = Assert.Throws<Exception>(() => manager.LoadProcessList(_file));
            Assert.Equal($"Error reading file {_file}", ex.Message);
            Assert.Empty(manager.Processes);
        }

        [Fact]
        public void VerifyRunningServicesNamesARequiredServiceThatIsNotRunning()
        {
            // The service does not exist here, so it counts as not running; the task is never verified.
            File.WriteAllText(_file, ProcessListXml);
            var manager = new ProcessManager();
            manager.LoadProcessList(_file);

            Exception ex = Assert.Throws<Exception>(() => manager.VerifyRunningServices());
            Assert.Equal("1 required service(s) not running.\n  Search Indexer", ex.Message);
        }
    }
}
