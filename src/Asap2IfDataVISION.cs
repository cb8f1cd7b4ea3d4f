/*
 * Holds VISION device settings as string pairs. The dictionary is created empty, so a block
 * without settings still yields a usable dictionary.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfDataVISION
	{
		/// <summary>
		/// viion driver 
		/// parameter
		/// </summary>
		public Dictionary<string, string> DEVICE_SETTING;
		public Asap2IfDataVISION()
		{
			DEVICE_SETTING = new Dictionary<string, string>();
		}
	}
}
