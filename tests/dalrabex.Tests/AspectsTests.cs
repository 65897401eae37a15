/*
 * Tests the constraint attributes in two ways: through Account, an AspectObject subclass whose
 * calls, property accesses, out parameters and return values are expected to be checked on every
 * use, and through Constraints.CheckArgumentsAndThrow on a reflected MethodInfo with an argument
 * array. Account keeps mutable state in balance and label, so a test can show that a rejected call
 * left that state unchanged. Rules holds empty static methods that only carry one constrained
 * parameter each, and the Check helper looks one up by name and passes it a single argument.
 */
using System;
using System.Reflection;
using dalrabex.Aspects;
using dalrabex.Aspects.Constraints;
using Xunit;

namespace dalrabex.Tests
{
	public class Account : AspectObject
	{
		int balance;
		string label = "main";

		/// <summary>
		/// Deposit(-1) is expected to throw before the body runs; the test then reads Limit as 5,
		/// proving the rejected amount was never added.
		/// </summary>
		public int Deposit([GreaterThan(0)] int amount)
		{
			balance += amount;
			return balance;
		}

		/// <summary>
		/// The constraint is on the return value, so Echo(null) runs to the end and the failure is
		/// expected as the call leaves.
		/// </summary>
		[return: NotNull]
		public string Echo(string text)
		{
			return text;
		}

		/// <summary>
		/// The out value is checked after the body has run, so key 2 fails through the null written
		/// to value even though the method returns true.
		/// </summary>
		public bool TryGet(int key, [NotNull] out string value)
		{
			value = key == 1 ? "one" : null;
			return true;
		}

		/// <summary>
		/// One attribute on the property covers both accessors: 99 is accepted and 100 rejected by
		/// the setter.
		/// </summary>
		[LessThan(100)]
		public int Limit
		{
			get { return balance; }
			set { balance = value; }
		}

		/// <summary>
		/// Label has no setter; Relabel writes the field directly, so a null only meets the
		/// constraint when the getter returns it.
		/// </summary>
		[NotNull]
		public string Label
		{
			get { return label; }
		}

		public void Relabel(string text)
		{
			label = text;
		}

		/// <summary>
		/// SetMaximum compares its argument with this field by name: 10 passes (10 &gt;= 10) and 9
		/// fails with a message naming member Minimum.
		/// </summary>
		public int Minimum = 10;

		public void SetMaximum([GreaterEqualTo(CompareAgainst.container, "Minimum")] int maximum)
		{
		}
	}

	public class Range
	{
		public int Low;

		/// <summary>
		/// High is compared with Low of the same Range: Low 1, High 2 passes; Low 2, High 2 fails.
		/// </summary>
		[GreaterThan(CompareAgainst.container, "Low")]
		public int High;
	}

	public class Rules
	{
		/// <summary>
		/// WalkGraph makes the check descend into the members of the Range argument, which is how
		/// the rule on High is reached.
		/// </summary>
		public static void Check([WalkGraph] Range range)
		{
		}

		public static void NotNullCheck([NotNull] object value) {}
		public static void LessThanCheck([LessThan(5)] int value) {}
		public static void EqualToCheck([EqualTo(5)] int value) {}
		public static void NotEqualToCheck([NotEqualTo(5)] int value) {}
		public static void GreaterThanCheck([GreaterThan(5)] int value) {}
		public static void GreaterEqualToCheck([GreaterEqualTo(5)] int value) {}
		/// <summary>
		/// The bound is an int but the value a double; the theory passes 4.5 and expects 5.0 to be
		/// rejected.
		/// </summary>
		public static void DoubleCheck([LessThan(5)] double value) {}
	}

	public class AspectsTests
	{
		static void Check(string method, object value)
		{
			// Looked up by name alone, which works because each method name in Rules appears only
			// once.
			MethodInfo info = typeof(Rules).GetMethod(method);
			Constraints.CheckArgumentsAndThrow(info, info.GetParameters(), new object[] { value });
		}

		[Fact]
		public void AspectObjectEnforcesParameterConstraintsOnEachCall()
		{
			Account account = new Account();
			Assert.Equal(5, account.Deposit(5));
			ConstraintViolationException e = Assert.Throws<ConstraintViolationException>(() => account.Deposit(-1));
			Assert.Contains("parameter amount (value: -1) of member Deposit", e.Message);
			Assert.Equal(5, account.Limit);
		}

		[Fact]
		public void AspectObjectChecksReturnValueOnLeave()
		{
			Account account = new Account();
			Assert.Equal("x", account.Echo("x"));
			Assert.Throws<ConstraintViolationException>(() => account.Echo(null));
		}

		[Fact]
		public void AspectObjectChecksOutParameterAtItsByRefIndex()
		{
			Account account = new Account();
			string value;
			Assert.True(account.TryGet(1, out value));
			Assert.Equal("one", value);
			Assert.Throws<ConstraintViolationException>(() => account.TryGet(2, out value));
		}

		[Fact]
		public void AspectObjectChecksPropertySetterAndGetter()
		{
			Account account = new Account();
			account.Limit = 99;
			Assert.Throws<ConstraintViolationException>(() => account.Limit = 100);
			Assert.Equal("main", account.Label);
			account.Relabel(null);
			Assert.Throws<ConstraintViolationException>(() => account.Label);
		}

		[Fact]
		public void AspectObjectComparesAgainstMemberOfTheObject()
		{
			Account account = new Account();
			account.SetMaximum(10);
			ConstraintViolationException e = Assert.Throws<ConstraintViolationException>(() => account.SetMaximum(9));
			Assert.Contains("member Minimum", e.Message);
			Assert.Equal(10, account.Minimum);
		}

		[Fact]
		public void AspectObjectChecksReturnValueOfAnAsynchronousCall()
		{
			// The method is called through a delegate's BeginInvoke, so the return check runs on
			// another thread and its failure surfaces at EndInvoke.
			Func<string, string> echo = new Account().Echo;
			Assert.Equal("x", echo.EndInvoke(echo.BeginInvoke("x", null, null)));
			IAsyncResult call = echo.BeginInvoke(null, null, null);
			// Waiting on the handle ensures the call has finished before EndInvoke is asked for
			// its result.
			Assert.True(call.AsyncWaitHandle.WaitOne(10000));
			Assert.Throws<ConstraintViolationException>(() => echo.EndInvoke(call));
		}

		[Fact]
		public void CheckArgumentsAndThrowChecksEachConstrainedArgument()
		{
			MethodInfo deposit = typeof(Account).GetMethod("Deposit");
			// No Account instance is used; the arguments array lines up with the parameters by
			// position.
			Constraints.CheckArgumentsAndThrow(deposit, deposit.GetParameters(), new object[] { 1 });
			ConstraintViolationException e = Assert.Throws<ConstraintViolationException>(
				() => Constraints.CheckArgumentsAndThrow(deposit, deposit.GetParameters(), new object[] { 0 }));
			Assert.Equal("amount", e.ParamName);
		}

		[Fact]
		public void WalkGraphValidatesTheMembersOfTheObject()
		{
			Check("Check", new Range { Low = 1, High = 2 });
			ConstraintViolationException e = Assert.Throws<ConstraintViolationException>(() => Check("Check", new Range { Low = 2, High = 2 }));
			Assert.Contains("failed validation", e.Message);
			Assert.Contains("member High (value: 2) in Range must be greater than member Low", e.Message);
		}

		[Theory]
		[InlineData("NotNullCheck", "x", null)]
		[InlineData("LessThanCheck", 4, 5)]
		[InlineData("EqualToCheck", 5, 4)]
		[InlineData("NotEqualToCheck", 4, 5)]
		[InlineData("GreaterThanCheck", 6, 5)]
		[InlineData("GreaterEqualToCheck", 5, 4)]
		[InlineData("DoubleCheck", 4.5, 5.0)]
		public void EachRulePassesAGoodValueAndRejectsABadOne(string method, object good, object bad)
		{
			// Each row puts the bad value at or just across the bound, for example LessThan(5)
			// accepts 4 and rejects 5.
			Check(method, good);
			Assert.Throws<ConstraintViolationException>(() => Check(method, bad));
		}
	}
}
