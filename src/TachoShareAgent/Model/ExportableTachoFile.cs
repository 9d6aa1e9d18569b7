/*
 * A named file returned by the server, held as raw bytes.
 */
using System;

namespace TachoShareAgent.Model
{
	public class ExportableTachoFile
	{
		public String name { get; set; }
		public byte[] data { get; set; }
	}
}
