// Shows the aspects jobs: constraints on an AspectObject's parameters, return value, out
// parameter and property, one ad-hoc argument check and one object-graph check.
using System;
using System.Reflection;
using dalrabex.Aspects;
using dalrabex.Aspects.Constraints;

public class Thermostat : AspectObject
{
	/// <summary>
	/// Starts at 20, so Raise(2, 5) in Main passes both checks (2 &gt; 0, 5 &gt;= Floor 5) and
	/// returns 22.
	/// </summary>
	int target = 20;
	/// <summary>
	/// Named by the atLeast constraint on Raise, which compares against this member of the
	/// container. An atLeast of 5 meets this 5; an atLeast of 4 does not.
	/// </summary>
	public int Floor = 5;

	/// <summary>
	/// Allows 5 through 29, so in Main Target = 25 passes and Target = 40 fails LessThan(30).
	/// </summary>
	[GreaterEqualTo(5), LessThan(30)]
	public int Target
	{
		get { return target; }
		set { target = value; }
	}

	public int Raise([GreaterThan(0)] int by, [GreaterEqualTo(CompareAgainst.container, "Floor")] int atLeast)
	{
		target += by;
		return target;
	}

	/// <summary>
	/// The constraint is on the result, so Room(2), which returns null, violates it, while Room(1)
	/// returns "kitchen" and does not.
	/// </summary>
	[return: NotNull]
	public string Room(int number)
	{
		return number == 1 ? "kitchen" : null;
	}

	/// <summary>
	/// The out value is constrained, not the bool. With "turbo", mode is null and violates NotNull,
	/// even though returning false is an ordinary result.
	/// </summary>
	public bool TryMode(string name, [NotNull] out string mode)
	{
		mode = name == "eco" ? "ECO" : null;
		return mode != null;
	}
}

public class Schedule
{
	public int Start;

	/// <summary>
	/// Holds only when End is greater than Start on the same Schedule. 8 to 17 passes; 17 to 8
	/// fails.
	/// </summary>
	[GreaterThan(CompareAgainst.container, "Start")]
	public int End;
}

public class Program
{
	/// <summary>
	/// Main never calls this. It only takes its MethodInfo, so that CheckArgumentsAndThrow can read
	/// the WalkGraph marker on the parameter.
	/// </summary>
	public static void Plan([WalkGraph] Schedule schedule)
	{
	}

	static void Try(string what, Func<object> call)
	{
		try
		{
			// call() runs inside the try, so a ConstraintViolationException from the lambda is
			// caught below. Other exception types are not caught.
			Console.WriteLine("{0}: {1}", what, call());
		}
		catch (ConstraintViolationException e)
		{
			// a WalkGraph violation carries the inner violation on its third line
			string[] lines = e.Message.Split('\n');
			Console.WriteLine("{0}: ConstraintViolationException: {1}{2}", what, lines[0], e.ConstraintAttribute is WalkGraphAttribute ? lines[2] : "");
		}
	}

	public static void Main()
	{
		Thermostat thermostat = new Thermostat();
		string mode;

		Try("Raise(2, 5)", () => thermostat.Raise(2, 5));
		Try("Raise(0, 5)", () => thermostat.Raise(0, 5));
		Try("Raise(1, 4)", () => thermostat.Raise(1, 4));
		Try("Room(1)", () => thermostat.Room(1));
		Try("Room(2)", () => thermostat.Room(2));
		Try("TryMode(\"eco\")", () => thermostat.TryMode("eco", out mode));
		Try("TryMode(\"turbo\")", () => thermostat.TryMode("turbo", out mode));
		Try("Target = 25", () => thermostat.Target = 25);
		Try("Target = 40", () => thermostat.Target = 40);
		Try("Target", () => thermostat.Target);

		MethodInfo plan = typeof(Program).GetMethod("Plan");
		// Plan's parameter carries WalkGraph, so the Schedule passed in is checked against its own
		// member constraints. "ok" prints only if nothing is thrown.
		Try("CheckArgumentsAndThrow(Plan, 8-17)", () => { Constraints.CheckArgumentsAndThrow(plan, plan.GetParameters(), new object[] { new Schedule { Start = 8, End = 17 } }); return "ok"; });
		Try("CheckArgumentsAndThrow(Plan, 17-8)", () => { Constraints.CheckArgumentsAndThrow(plan, plan.GetParameters(), new object[] { new Schedule { Start = 17, End = 8 } }); return "ok"; });
	}
}
