// Compiled inside PowerShell by Add-Type (not part of the test assembly): an in-memory configuration
// database, handed to the module through the service provider it resolves its data service factory
// from. Every service of the factory answers from the items of its type; the job store stays the
// configuration database's (SQL Server on 127.0.0.1).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.DataAccess;

public class ConfigurationStore : IServiceProvider
{
	public static readonly List<ItemBase> Items = new List<ItemBase>();

	public object GetService(Type serviceType) => DispatchProxy.Create(serviceType, typeof(StoreProxy));

	public class StoreProxy : DispatchProxy
	{
		protected override object Invoke(MethodInfo method, object[] args)
		{
			if (method.Name.StartsWith("Get") && method.Name.EndsWith("Service"))
				return DispatchProxy.Create(method.ReturnType, typeof(StoreProxy));
			var itemType = method.DeclaringType.GetGenericArguments().FirstOrDefault() ?? method.ReturnType;
			var ofType = Items.Where(i => itemType.IsInstanceOfType(i));
			switch (method.Name)
			{
				case "Get": return ofType.FirstOrDefault(i => i.NullableId == (int)args[0]);
				case "GetConnectionString": return "Data Source=127.0.0.1;Initial Catalog=ConnectivityHub;User Id=sa;Password=none;Connect Timeout=5";
				case "GetByType": return Items.OfType<JobDefinitionItem>().Where(i => i.Type == (JobType)args[0]).ToList();
				case "GetByTitle": return ofType.FirstOrDefault(i => (string)i.GetType().GetProperty("Title").GetValue(i) == (string)args[0]);
				case "Save":
					var item = (ItemBase)args[0];
					item.Id = 100 + Items.Count;
					Items.Add(item);
					return null;
				default: throw new NotSupportedException(method.Name);
			}
		}
	}
}
