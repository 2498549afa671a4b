/*
 * Declares a WebService base whose subclasses must supply Title and Company.
 */
using System.Web.Services;

namespace B3.WebServiceKit
{
	public abstract class DualWebService
		: WebService
	{
		public abstract string Title { get; }

		public abstract string Company { get; }
	}
}
