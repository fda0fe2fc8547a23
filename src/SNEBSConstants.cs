using System;

namespace EltaTo.SNEBS
{
	/// <summary>
	/// Holds only static values. Instances carry no state.
	/// </summary>
	public class SNEBSConstants
	{
		public SNEBSConstants ()
		{
		}

        /// <summary>
        /// String format for date and time.
        /// </summary>
		public static readonly string SDFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Backward compatibility to old svc names.
        /// </summary>
        public static readonly string SNEBS_LEGACY_SVC_AKEMI_STORAGE = "Akemi_Storage";
        /// <summary>
        /// These older names are kept alongside the newer class and ID strings so that peers
        /// announcing under the old names can still be matched.
        /// </summary>
        public static readonly string SNEBS_LEGACY_SVC_AKEMI_AUDIO_SERVER = "Akemi_Audio_Server";
        public static readonly string SNEBS_LEGACY_SVC_VIDEO_SERVER = "Akemi_Video_Server";
        public static readonly string SNEBS_LEGACY_SVC_AKEMI_VIDEO_MANAGER = "Akemi_Video_Manager";
        public static readonly string SNEBS_LEGACY_SVC_AIONI_VIDEO_PLAYER = "Aioni_Video_Player";
        public static readonly string SNEBS_LEGACY_SVC_AIONI_PLAYER_BOOTLOADER = "Aioni_Player_BootLoader";
        public static readonly string SNEBS_LEGACY_SVC_AKEMI_RIPSTATION = "Akemi_RipStation";

        /// <summary>
		/// SVC Class for SNEBS itself.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_SNEBS = "SNEBS";

        /// <summary>
		/// SVC ID for SNEBS Client itself.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_SNEBSCLIENT = "SNEBS Client";

        /// <summary>
		/// SVC Class for Logging.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_LOGGING = "Logging";
        /// <summary>
		/// SVC ID for Log Server.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_LOGSERVER = "Log Server";

        /// <summary>
		/// SVC Class for Licensing.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_LICENSING = "Licensing";
        /// <summary>
		/// SVC ID for License Agent.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_LICENSEAGENT = "License Agent";
        /// <summary>
		/// SVC ID for License Fabricator.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_LICENSEFABRICATOR = "License Fabricator";

        /// <summary>
		/// SVC Class for Management.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_MANAGEMENT = "Management";
        /// <summary>
		/// SVC ID for Remote Management Agent.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_REMOTEMANAGEMENTAGENT = "Remote Management Agent";

        /// <summary>
		/// SVC Class for Storage Server.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_STORAGESERVER = "Storage Server";
        /// <summary>
		/// SVC ID for Akemi Storage.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_AKEMISTOR = "Akemi Storage";

        /// <summary>
		/// SVC Class for Media Server.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_MEDIASERVER = "Media Server";
        /// <summary>
		/// SVC ID for Akemi Server.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_AKEMISERVER = "Akemi Server";

        /// <summary>
		/// SVC Class for Audio Renderer.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_AUDIORENDERER = "Audio Renderer";
        /// <summary>
		/// SVC Class for Video Renderer.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_VIDEORENDERER = "Video Renderer";
        /// <summary>
		/// SVC ID for Ayane Video Player.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_AYANEVIDEORENDERER = "Ayane Video Player";

        /// <summary>
		/// SVC ID for Ayane Video Engine.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_AYANEVIDEOENGINE = "Ayane Video Engine";

        /// <summary>
		/// SVC Class for Media Manager.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_MEDIAMANAGER = "Media Manager";
        /// <summary>
		/// SVC ID for Akemi Manager.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_AKEMIMANAGER = "Akemi Manager";

        /// <summary>
		/// SVC Class for Media Importer.
		/// </summary>
        public static readonly string SNEBS_SERVICE_CLASS_MEDIAIMPORTER = "Media Importer";
        /// <summary>
		/// SVC ID for Video Importer.
		/// </summary>
        public static readonly string SNEBS_SERVICE_ID_VIDEOIMPORTER = "Video Importer";

		/// <summary>
		/// A port value indicating there's no endpoint available.
		/// </summary>
		public static readonly int SNEBS_SERVICE_PORT_NONEAVAILABLE = 0;
	}
}
