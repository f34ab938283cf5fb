using System;
using System.Collections.Generic;

namespace DraleRel 
{
	class InstanceManager
	{
		static public Dictionary<string, IEnvironment> Environemnt = new Dictionary<string, IEnvironment>();

		public IEnvironment GetValue(string ns)
		{
			if (Environemnt.ContainsKey(ns))
				return Environemnt[ns];
			if (Environemnt.ContainsKey("default"))
				return Environemnt["default"];
			throw new ArgumentOutOfRangeException();
		}

		public static void RegisterNameSpace(string ns, IEnvironment factory)
		{
			if (Environemnt.ContainsKey(ns))
				throw new InvalidOperationException("Cann't register same namespace twice");
			factory.NameSpace = ns;
			Environemnt[ns]= factory;
		}

	    public static void shutdownNameSpace(string ns)
	    {
	        if (!Environemnt.ContainsKey(ns))
	            throw new InvalidOperationException("Namespace is not registered");


	        var value = Environemnt[ns];
	        Environemnt.Remove(ns);
	        value.Dispose();
	    }
	}
}
