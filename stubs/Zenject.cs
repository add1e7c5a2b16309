// Stand-in for Zenject: a container that fills [Inject] fields, private ones too, by type.
using System;
using System.Collections.Generic;
using System.Reflection;
namespace Zenject {
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class InjectAttribute : Attribute { }
	public class DiContainer {
		private readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
		public void BindInstance<T>(T instance) { Instances[typeof(T)] = instance; }
		public void Inject(object target) {
			foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
				// An unbound field is left as it is here; Zenject throws for a missing required
				// dependency.
				if (field.IsDefined(typeof(InjectAttribute)) && Instances.TryGetValue(field.FieldType, out object instance)) { field.SetValue(target, instance); }
			}
		}
	}
}
