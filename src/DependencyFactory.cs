/*
 * Builds the adapter's dependency registrations. Program hands DependencyFactory.Instance to the
 * service chassis. OnInitialize binds the config interfaces, the RTMS database context factory and
 * the REST client, four task services, shared singletons, the two repositories and the MySQL data
 * link.
 */
using System.Collections.Generic;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Encryption;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Abstractions.Data;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Config;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Data.Models;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Network;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Rest;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.Tasks;
using Braroro.Elvovia.TC.Omnia.RtmsAdapter.WorkerService;

namespace Braroro.Elvovia.TC.Omnia.RtmsAdapter
{
    public class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        /// <summary>
        /// Protected, so callers use the Instance member from the generic base rather than
        /// constructing the factory.
        /// </summary>
        protected DependencyFactory()
        {
        }

        protected override void OnInitialize()
        {
            this.RegisterConfig<ITaskMeasurementConfig, TaskMeasurementConfig>();
            this.RegisterConfig<ITaskDiagnosticConfig, TaskDiagnosticConfig>();
            this.RegisterConfig<ITaskAssetAlignmentConfig, TaskAssetAlignmentConfig>();
            this.RegisterConfig<IOmniaServerRestClientConfig, OmniaServerRestClientConfig>();
            this.RegisterConfig<ITaskAlarmConfig, TaskAlarmConfig>();
            this.RegisterConfig<IMySqlClientConfig, MySqlClientConfig>();

            this.RegisterType<IDbContextFactory<RtmsContext>, DbContextFactory>();
            this.RegisterType<IOmniaServerRestClient, OmniaServerRestClient>();

            // The task classes are registered as services in their own right, not behind an
            // interface.
            this.RegisterService<TaskMeasurement>();
            this.RegisterService<TaskDiagnostic>();
            this.RegisterService<TaskAssetAlignment>();
            this.RegisterService<TaskAlarm>();

            this.RegisterTypeAsSingleton<IAESEncryption, AESEncryption>();
            // One shared status map, so entries added through any resolution are visible to all
            // others.
            this.RegisterTypeAsSingleton<Dictionary<string, WellKnownDetectionUnitStatusType>>();
            // Singleton, so every consumer reads and updates the same alarm dictionary held inside
            // AlarmService.
            this.RegisterTypeAsSingleton<IAlarmService, AlarmService>();
            this.RegisterType<IRepository<MeasureNotFoundDb>, Repository<MeasureNotFoundDb>>();
            this.RegisterType<IRepository<ConfigDB>, Repository<ConfigDB>>();

            this.RegisterType<IMySqlDataLink, MySqlDataLink>();
        }
    }
}
