/*
 * Property bag for one vhost: its vhost and vip strings, node list, autofailback flag and
 * priority.
 */
using System.Collections.Generic;

namespace ObtaLio
{
	public class VhostInfo
	{
		public string vhost { set; get; }        public string vip { set; get; }        public List<string> nodes { set; get; }        public bool autofailback { set; get; }        public string priority { set; get; }    }}
