/*
 * Publishes multi-set operations as a per-call WCF service over one static implementation from
 * /Agent/DeviceMultiSetService. Read and check methods come in single-feature and feature-array
 * forms. init_mset_session returns a string that is_restart_needed, start_multiset and the
 * finished, result, log, close and cancel methods take back as msetSessionID. The restart answer
 * and the needRestart argument of start_multiset are separate values; this class does not link
 * them. Every call is forwarded unchanged.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;

namespace NetAdmin.Agent
{
    #region Service Implementation
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceMultiSetService : IDeviceMultiSetService
    {
        //  Create a singleton instance of the service implementation
        //  so that all service calls are handled by the same instance.
        private static IDeviceMultiSetService service;

        // Initialize a singleton instance at the first call
        static DeviceMultiSetService()
        {
            // Executes once per application domain before first use; a failure makes every later
            // use of the type throw TypeInitializationException.
            service = AddInTree.BuildItems<IDeviceMultiSetService>(
                "/Agent/DeviceMultiSetService",
                null)[0];
        }

        /// <summary>
        /// No per-instance state, so each per-call instance shares the static implementation, which
        /// therefore receives concurrent calls.
        /// </summary>
        public DeviceMultiSetService()
        {
        }


        public LoadFeatureResult get_mset_feature_from_device_advanced(CommunicationInfo commInfo, MultiSetFeatureEnum feature)
        {
            return service.get_mset_feature_from_device_advanced(commInfo, feature);
        }

        public TemplateFileEnum check_multiset_template(byte[] templateFile, MultiSetFeatureEnum feature, string targetModelName)
        {
            return service.check_multiset_template(templateFile, feature, targetModelName);
        }

        /// <summary>
        /// Array form of get_mset_feature_from_device_advanced; it returns a single
        /// LoadFeatureResultEx for all requested features, not one result per feature.
        /// </summary>
        public LoadFeatureResultEx get_mset_features_from_device(CommunicationInfo commInfo, MultiSetFeatureEnum[] features)
        {
            return service.get_mset_features_from_device(commInfo, features);
        }

        public CheckFileResult check_multiset_template_ex(byte[] templateFile, MultiSetFeatureEnum[] features, string targetModelName)
        {
            return service.check_multiset_template_ex(templateFile, features, targetModelName);
        }

        /// <summary>
        /// Takes the device list, template bytes and feature list together and returns the session
        /// string used by the remaining multi-set calls.
        /// </summary>
        public string init_mset_session(CommunicationInfo[] commInfoList, byte[] templateFile, MultiSetFeatureEnum[] features)
        {
            return service.init_mset_session(commInfoList, templateFile, features);
        }

        public RebootOptionEnum is_restart_needed(string msetSessionID)
        {
            return service.is_restart_needed(msetSessionID);
        }

        /// <summary>
        /// Both flags are passed through as given; the value returned by is_restart_needed is not
        /// applied here.
        /// </summary>
        public void start_multiset(string msetSessionID, bool needRestart, bool isOverride)
        {
            service.start_multiset(msetSessionID, needRestart, isOverride);
        }

        public bool is_multiset_finished(string msetSessionID)
        {
            return service.is_multiset_finished(msetSessionID);
        }

        public MultisetResult get_mset_result(string msetSessionID)
        {
            return service.get_mset_result(msetSessionID);
        }

        public byte[] get_multiset_log(string msetSessionID)
        {
            return service.get_multiset_log(msetSessionID);
        }

        public void close_multiset(string msetSessionID)
        {
            service.close_multiset(msetSessionID);
        }

        public void cancel_multiset(string msetSessionID)
        {
            service.cancel_multiset(msetSessionID);
        }

        public bool is_hdd_available(CommunicationInfo commInfo)
        {
            return service.is_hdd_available(commInfo);
        }

        /// <summary>
        /// The only method here returning a List rather than an array; the template bytes are
        /// forwarded unread.
        /// </summary>
        public List<MultiSetFeatureEnum> get_features_from_file(byte[] file)
        {
            return service.get_features_from_file(file);
        }
    }
#endregion
}
