/*
 * Lets tests fake any interface with one lambda keyed on member names, such as get_X for property
 * getters, without writing a class.
 */
using System;
using System.Reflection;

namespace PelsaBex;

// Прокси-заглушка: имя вызванного метода уходит в делегат; если тот вернул None,
// отдаётся пустое значение по типу возврата.
public class Stub : DispatchProxy
{
	/// <summary>
	/// A sentinel compared by reference, so a handler can still return null as a real answer.
	/// </summary>
	public static readonly object None = new();

	private Func<string, object[], object> handler;

	public static T Make<T>(Func<string, object[], object> h) where T : class
	{
		var p = DispatchProxy.Create<T, Stub>();
		((Stub)(object)p).handler = h;
		return p;
	}

	protected override object Invoke(MethodInfo m, object[] args)
	{
		// Null args become an empty array so handlers can test a.Length.
		var r = handler != null ? handler(m.Name, args ?? Array.Empty<object>()) : None;
		if (r != None) return r;
		var rt = m.ReturnType;
		if (rt == typeof(void)) return null;
		if (rt == typeof(string)) return "";
		// Arrays come back empty, and value types come back as their default.
		if (rt.IsArray) return Array.CreateInstance(rt.GetElementType(), 0);
		if (rt.IsValueType) return Activator.CreateInstance(rt);
		// Интерфейсный возврат по умолчанию — вложенная заглушка, которая на всё отвечает пустым.
		if (rt.IsInterface)
		{
			// If proxy creation fails for that interface, null is returned instead.
			try
			{
				var n = (Stub)DispatchProxy.Create(rt, typeof(Stub));
				n.handler = (_, _) => None;
				return n;
			}
			catch { return null; }
		}
		return null;
	}
}
