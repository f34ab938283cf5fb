/*
 * Keeps a process-wide static map from namespace string to IEnvironment. Registration stamps the
 * namespace onto the environment, lookups fall back to the "default" entry, and shutdown removes
 * the entry before disposing it.
 */
using System;
using System.Collections.Generic;

namespace DraleRel 
{
	class InstanceManager
	{
		static public Dictionary<string, IEnvironment> Environment = new Dictionary<string, IEnvironment>();

		/// <summary>
		/// An unknown ns with no "default" registered throws ArgumentOutOfRangeException.
		/// </summary>
		public IEnvironment GetValue(string ns)
		{
			if (Environment.ContainsKey(ns))
				return Environment[ns];
			if (Environment.ContainsKey("default"))
				return Environment["default"];
			throw new ArgumentOutOfRangeException();
		}

		public static void RegisterNameSpace(string ns, IEnvironment factory)
		{
			if (Environment.ContainsKey(ns))
				throw new InvalidOperationException("Cann't register same namespace twice");
			factory.NameSpace = ns;
			Environment[ns]= factory;
		}

	    public static void shutdownNameSpace(string ns)
	    {
	        if (!Environment.ContainsKey(ns))
	            throw new InvalidOperationException("Namespace is not registered");


	        var value = Environment[ns];
	        Environment.Remove(ns);
	        value.Dispose();
	    }
	}
}
