/*
 * Groups a primary and secondary IP endpoint with a label and a set of further endpoints.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
namespace Cluster;

public class EndpointSet
{
	public IPEndPoint PrimaryEndpoint;
	public IPEndPoint SecondaryEndpoint;
	public string Label;
	public HashSet<IPEndPoint> AdditionalEndpoints;
	public EndpointSet(IPEndPoint primaryEndpoint, IPEndPoint secondaryEndpoint, string label, IEnumerable<IPEndPoint> additionalEndpoints)
	{
		this.PrimaryEndpoint = primaryEndpoint;
		this.SecondaryEndpoint = secondaryEndpoint;
		Label = label;
		// A null sequence becomes an empty set, so AdditionalEndpoints is non-null right after
		// construction, and duplicate endpoints in the input collapse to one entry.
		if (additionalEndpoints == null)
		{
			additionalEndpoints = new IPEndPoint[0];
		}
		AdditionalEndpoints = new HashSet<IPEndPoint>(additionalEndpoints);
	}
}
