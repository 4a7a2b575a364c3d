// Stand-in for System.DirectoryServices.ActiveDirectory (framework assembly): the domain controller of a host data file
// of DsStore.cs, found by host name or domain name, with the credentials checked against that file.
using System;
using System.Linq;
using System.Security.Authentication;

namespace System.DirectoryServices.ActiveDirectory
{
	public enum DirectoryContextType
	{
		Domain = 0,
		Forest = 1,
		DirectoryServer = 2,
		ConfigurationSet = 3,
		ApplicationPartition = 4
	}

	public class DirectoryContext
	{
		internal readonly string szPassword;

		public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }

		public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
		{
			ContextType = contextType;
			Name = name;
			UserName = username;
			szPassword = password;
		}

		public DirectoryContextType ContextType { get; private set; }
		public string Name { get; private set; }
		public string UserName { get; private set; }
	}

	public class ActiveDirectoryObjectNotFoundException : Exception
	{
		public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
	}

	public class DomainController : IDisposable
	{
		private DomainController(string szName)
		{
			Name = szName;
		}

		public string Name { get; private set; }

		public DateTime CurrentTime => DateTime.UtcNow;

		public static DomainController GetDomainController(DirectoryContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			if (context.ContextType != DirectoryContextType.DirectoryServer)
				throw new ArgumentException("The target of the context must be a domain controller.", "context");
			string szName = (context.Name ?? "").Split(':')[0];
			foreach (string szFile in Ds.Files())
			{
				int iFound = Ds.Run(szFile, d =>
				{
					string szDnsName = string.Join(".", d.szBaseDN.Split(',').Select(Ds.RdnValue));
					if (!Ds.Same(d.szHost, szName) && !Ds.Same(d.szDomain, szName) && !Ds.Same(szDnsName, szName))
						return 0;
					return d.Authenticate(context.UserName, context.szPassword) ? 1 : -1;
				});
				if (iFound < 0)
					throw new AuthenticationException("The user name or password is incorrect.");
				if (iFound > 0)
					return new DomainController(szName);
			}
			throw new ActiveDirectoryObjectNotFoundException("Domain controller \"" + szName + "\" does not exist or cannot be contacted.");
		}

		public void Dispose() { }
	}
}
