/*
 * Combines nine configuration parts into one object of the FullConfiguration category: global,
 * client and account policies, system settings, policy folders, feature list, service license,
 * communication and file system monitoring. Each part starts as a fresh default instance.
 * Validate, ApplyInternal and the full-category HasChanges walk the parts in fixed orders with
 * short-circuiting, so the first failing or changed part ends the walk. The generic Apply routes a
 * single part to its matching property by Category. OnConfigurationChanged re-raises part change
 * events as a change of the whole configuration.
 */
#region

using System;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

#endregion

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class GlobalConfiguration : Base.Configuration.ConfigurationObject<GlobalConfiguration>, IGlobalConfiguration
    {
        /// <summary>
        /// Global policy object of the configuration
        /// </summary>
        public IGlobalPolicy GlobalPolicy { get; set; } = new GlobalPolicy();

        /// <summary>
        /// Client policy object of the configuration
        /// </summary>
        public IClientPolicy ClientPolicy { get; set; } = new ClientPolicy();

        /// <summary>
        /// System settings object of the configuration
        /// </summary>
        public ISystemSettings SystemSettings { get; set; } = new SystemSettings();

        /// <summary>
        /// Account policy object of the configuration
        /// </summary>
        public IAccountPolicy AccountPolicy { get; set; } = new AccountPolicy();

        /// <summary>
        /// Policy folders object of the configuration
        /// </summary>
        public IPolicyFolders PolicyFolders { get; set; } = new PolicyFolders();

        /// <summary>
        /// Feature list object of the configuration
        /// </summary>
        public IFeatureList FeatureList { get; set; } = new FeatureList();

        /// <summary>
        /// Service license object of the configuration
        /// </summary>
        [SerializationInstructions(SerializationType.None)]
        public License ServiceLicense { get; set; } = new License();

        /// <summary>
        /// Communication service configuration object of the configuration
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public CommunicationServiceConfiguration Communication { get; set; } = new CommunicationServiceConfiguration();

        /// <summary>
        /// File system monitoring module configuration object of the configuration
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public FileSystemMonitoringConfiguration FileSystemMonitoring { get; set; } =
            new FileSystemMonitoringConfiguration();

        /// <summary>
        /// Marks this object as the whole configuration, so Apply and HasChanges treat a part of
        /// this category as a complete GlobalConfiguration.
        /// </summary>
        public override ConfigurationCategory Category => ConfigurationCategory.FullConfiguration;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.GlobalConfigurationUpdated;

        /// <summary>
        /// Validates the parts in order, passing this object to the seven policy-style parts and
        /// nothing to Communication and FileSystemMonitoring. The &amp;&amp; chain stops at the
        /// first part that returns false. Every call overwrites resultMessage, so the message left
        /// is the failing part's, or FileSystemMonitoring's when all pass.
        /// </summary>
        public override bool Validate(out string resultMessage) =>
            GlobalPolicy.Validate(this, out resultMessage) &&
            ServiceLicense.Validate(this, out resultMessage) &&
            SystemSettings.Validate(this, out resultMessage) &&
            AccountPolicy.Validate(this, out resultMessage) &&
            FeatureList.Validate(this, out resultMessage) &&
            PolicyFolders.Validate(this, out resultMessage) &&
            ClientPolicy.Validate(this, out resultMessage) &&
            Communication.Validate(out resultMessage) &&
            FileSystemMonitoring.Validate(out resultMessage);

        /// <summary>
        /// The part's Category decides which property receives it, and the as-cast gives null when
        /// the object's runtime type does not match that category. A FullConfiguration part is
        /// applied to this object itself.
        /// </summary>
        public bool Apply<TConfigurationPart>(IComponent changeSource, TConfigurationPart configurationPart,
            out ComponentExceptionBase exception)
            where TConfigurationPart : Base.Configuration.IConfigurationObject
        {
            // Each category is routed to its own part. Some parts are applied with fireChangeEvent
            // set to false, which the others leave at its default. An unknown category throws.
            return configurationPart.Category switch
            {
                ConfigurationCategory.FullConfiguration => Apply(changeSource, configurationPart as GlobalConfiguration, out exception,
                    fireChangeEvent: false),
                ConfigurationCategory.GlobalPolicy => GlobalPolicy.Apply(changeSource, configurationPart as GlobalPolicy, out exception),
                ConfigurationCategory.ServiceLicense => ServiceLicense.Apply(changeSource, configurationPart as License,
                    out exception,
                    fireChangeEvent: false),
                ConfigurationCategory.SystemSettings => SystemSettings.Apply(changeSource, configurationPart as SystemSettings,
                    out exception),
                ConfigurationCategory.AccountPolicy => AccountPolicy.Apply(changeSource, configurationPart as AccountPolicy,
                    out exception,
                    fireChangeEvent: false),
                ConfigurationCategory.FeatureList => FeatureList.Apply(changeSource, configurationPart as FeatureList, out exception),
                ConfigurationCategory.PolicyFolders => PolicyFolders.Apply(changeSource, configurationPart as PolicyFolders,
                    out exception,
                    fireChangeEvent: false),
                ConfigurationCategory.ClientPolicy => ClientPolicy.Apply(changeSource, configurationPart as ClientPolicy, out exception),
                ConfigurationCategory.Communication => Communication.Apply(changeSource,
                    configurationPart as CommunicationServiceConfiguration, out exception),
                ConfigurationCategory.FileSystemMonitoring => FileSystemMonitoring.Apply(changeSource,
                    configurationPart as FileSystemMonitoringConfiguration, out exception),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Applies the new configuration part by part with a null change source and reaches the
        /// base ApplyInternal only when every part succeeded. The order is global policy, license,
        /// system settings, account policy, feature list, policy folders, client policy,
        /// communication, then file system monitoring. A failing part stops the chain, so earlier
        /// parts already hold new values while later ones keep their old ones.
        /// </summary>
        protected override bool ApplyInternal(GlobalConfiguration newConfiguration, out string resultMessage)
        {
            // Each executed Apply reassigns ex, so after the chain it holds the exception of the
            // last part that ran, which is the failing one when a part fails.
            var appliedSuccessfully =
                GlobalPolicy.Apply(null, newConfiguration.GlobalPolicy as GlobalPolicy, out var ex) &&
                ServiceLicense.Apply(null, newConfiguration.ServiceLicense, out ex) &&
                SystemSettings.Apply(null, newConfiguration.SystemSettings as SystemSettings, out ex) &&
                AccountPolicy.Apply(null, newConfiguration.AccountPolicy as AccountPolicy, out ex) &&
                FeatureList.Apply(null, newConfiguration.FeatureList as FeatureList, out ex) &&
                PolicyFolders.Apply(null, newConfiguration.PolicyFolders as PolicyFolders, out ex) &&
                ClientPolicy.Apply(null, newConfiguration.ClientPolicy as ClientPolicy, out ex) &&
                Communication.Apply(null, newConfiguration.Communication, out ex) &&
                FileSystemMonitoring.Apply(null, newConfiguration.FileSystemMonitoring, out ex) &&
                base.ApplyInternal(newConfiguration, out resultMessage);
            // Replaces any message from the base call with the exception text if ex is set,
            // otherwise "Ok.". For example, if SystemSettings.Apply fails with an exception,
            // AccountPolicy and the later parts are not applied and resultMessage becomes that
            // exception's message.
            resultMessage = ex?.Message ?? "Ok.";
            return appliedSuccessfully;
        }

        /// <summary>
        /// For a full configuration, reports a change if the base comparison or any of seven parts
        /// differs, comparing each part with the same part of the other configuration. For a single
        /// part, only the matching property is compared. CloudToken, TaskScheduling and any
        /// unlisted category throw ArgumentOutOfRangeException.
        /// </summary>
        public override bool HasChanges(Base.Configuration.IConfigurationObject configurationToCheck)
        {
            // If the argument has the FullConfiguration category but is not a GlobalConfiguration,
            // each as-cast yields null and the parts are compared with null.
            return configurationToCheck.Category switch
            {
                ConfigurationCategory.FullConfiguration =>
                    base.HasChanges(configurationToCheck) ||
                    SystemSettings.HasChanges((configurationToCheck as GlobalConfiguration)?.SystemSettings) ||
                    GlobalPolicy.HasChanges((configurationToCheck as GlobalConfiguration)?.GlobalPolicy) ||
                    AccountPolicy.HasChanges((configurationToCheck as GlobalConfiguration)?.AccountPolicy) ||
                    ClientPolicy.HasChanges((configurationToCheck as GlobalConfiguration)?.ClientPolicy) ||
                    PolicyFolders.HasChanges((configurationToCheck as GlobalConfiguration)?.PolicyFolders) ||
                    FeatureList.HasChanges((configurationToCheck as GlobalConfiguration)?.FeatureList) ||
                    ServiceLicense.HasChanges((configurationToCheck as GlobalConfiguration)?.ServiceLicense),
                ConfigurationCategory.SystemSettings => SystemSettings.HasChanges(configurationToCheck),
                ConfigurationCategory.GlobalPolicy => GlobalPolicy.HasChanges(configurationToCheck),
                ConfigurationCategory.AccountPolicy => AccountPolicy.HasChanges(configurationToCheck),
                ConfigurationCategory.ClientPolicy => ClientPolicy.HasChanges(configurationToCheck),
                ConfigurationCategory.PolicyFolders => PolicyFolders.HasChanges(configurationToCheck),
                ConfigurationCategory.FeatureList => FeatureList.HasChanges(configurationToCheck),
                ConfigurationCategory.ServiceLicense => ServiceLicense.HasChanges(configurationToCheck),
                ConfigurationCategory.Communication => Communication.HasChanges(configurationToCheck),
                ConfigurationCategory.FileSystemMonitoring => FileSystemMonitoring.HasChanges(configurationToCheck),
                ConfigurationCategory.CloudToken => throw new ArgumentOutOfRangeException(),
                ConfigurationCategory.TaskScheduling => throw new ArgumentOutOfRangeException(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Subscribes OnConfigurationChanged to the OnChanged event of all nine parts, so a change
        /// raised by any part is re-raised as a change of the whole configuration. Calling this
        /// more than once adds the handler again each time.
        /// </summary>
        private void AttachToChildrenChanges()
        {
            GlobalPolicy.OnChanged += OnConfigurationChanged;
            ServiceLicense.OnChanged += OnConfigurationChanged;
            SystemSettings.OnChanged += OnConfigurationChanged;
            AccountPolicy.OnChanged += OnConfigurationChanged;
            PolicyFolders.OnChanged += OnConfigurationChanged;
            FeatureList.OnChanged += OnConfigurationChanged;
            ClientPolicy.OnChanged += OnConfigurationChanged;
            Communication.OnChanged += OnConfigurationChanged;
            FileSystemMonitoring.OnChanged += OnConfigurationChanged;
        }

        /// <summary>
        /// Ignores the old and new part values and reports this object as both the old and the new
        /// configuration, keeping the original change source. The work is synchronous, so it
        /// returns an already completed task.
        /// </summary>
        private Task OnConfigurationChanged<TConfiguration>(TConfiguration oldValue, TConfiguration newValue,
            IComponent changeSource)
        {
            OnChange(this, this, changeSource);
            return Task.CompletedTask;
        }
    }
}
