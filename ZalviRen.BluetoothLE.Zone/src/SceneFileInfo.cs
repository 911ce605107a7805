using ZalviRen.nLight.SensorNet.Scenes;

namespace ZalviRen.BluetoothLE.Zone
{
	/// <summary>
	/// Represents a graphic wallpod file info object.
	/// </summary>
		public class SceneFileInfo
		{
			/// <summary>
			/// Gets or sets the button id.
			/// </summary>
			public int ButtonId { get; set; }

			/// <summary>
			/// Gets or sets a value indicating whether this instance is configured.
			/// </summary>
			public bool IsConfigured { get; set; }

			/// <summary>
			/// Gets or sets the scene file.
			/// </summary>
			public SceneFile SceneFile { get; set; }

			/// <summary>
			/// Initializes a new instance of the <see cref="ZalviRen.BluetoothLE.Zone.SceneFileInfo"/> class.
			/// </summary>
			/// <param name="buttonId">Button identifier.</param>
			/// <param name="file">File.</param>
			/// <param name="isConfigured">If set to <c>true</c> is configured.</param>
			public SceneFileInfo(int buttonId, SceneFile file, bool isConfigured = false)
			{
				// The scene file is stored as given and may be null. IsConfigured defaults to
				// false unless the caller sets it.
				ButtonId = buttonId;
				SceneFile = file;
				IsConfigured = isConfigured;
			}
		}
}
