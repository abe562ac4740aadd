using System.Runtime.InteropServices;

namespace SYVEVO {
	/// <summary>
	/// P/Invoke declarations of the motion sender plugin. Per channel it keeps a joint set-up
	/// (MxBeginSenderJoint, MxSetupSenderJoint per joint, MxEndSenderJoint) and the last motion row
	/// of each joint (MxUpdateSenderMotion); MxPushSender submits one synchronised frame of all
	/// channels. Positions are x, y, z and quaternions w, x, y, z (SYVEVO wire order). Every call runs
	/// in the native plugin on the calling thread.
	/// </summary>
	public static class SYVEVOSenderCFunction {
		private const string PLUGINNAME = "SYVEVOSender";

		[DllImport(PLUGINNAME)]
		public static extern void MxBeginSenderJoint(int iChannel, int jointCount, float height);

		/// <summary>
		/// index is the joint's position in the set-up order, controllerId the device bound to it
		/// (-1 for none), parentIndex -1 for no parent. nameByteLength is the UTF-8 byte count of
		/// name, so the name is passed as UTF-8. flags: bit 0 always set, bit 1 root.
		/// </summary>
		[DllImport(PLUGINNAME)]
		public static extern void MxSetupSenderJoint(int iChannel, int index, int controllerId, int parentIndex,
			int nameByteLength, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, float[] pos3, float[] quat4, byte flags);

		[DllImport(PLUGINNAME)]
		public static extern void MxEndSenderJoint(int iChannel);

		[DllImport(PLUGINNAME)]
		public static extern void MxUpdateSenderMotion(int iChannel, int jointIndex, float[] pos3, float[] quat4);

		[DllImport(PLUGINNAME)]
		public static extern void MxPushSender(uint frame);

		[DllImport(PLUGINNAME)]
		public static extern void MxReleaseSender(int iChannel);
	}
}
