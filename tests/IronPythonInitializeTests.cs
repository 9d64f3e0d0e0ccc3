using IronPython.Hosting;
using Xunit;

namespace Tests;

// initialize.py (embedded in Pages, linked here) run in an IronPython scope as IronPythonManager.Initialize runs it,
// then read through the names Initialize takes from the scope: Fraction, _ipy_IS_FRACTION and _unpickle.
public class IronPythonInitializeTests
{
	[Fact]
	public void InitializeScriptGivesFractionAndUnpicklesCPythonProtocol2()
	{
		var engine = IronPython.Hosting.Python.CreateEngine(new Dictionary<string, object> { { "LightweightScopes", true } });
		var scope = engine.CreateScope(new Dictionary<string, object>());
		using (var reader = new StreamReader(typeof(IronPythonInitializeTests).Assembly.GetManifestResourceStream("initialize.py")))
		{
			engine.Execute(reader.ReadToEnd(), scope);
		}
		dynamic unpickle = scope.GetVariable("_unpickle"), isFraction = scope.GetVariable("_ipy_IS_FRACTION"), fraction = scope.GetVariable("Fraction");

		// CPython 3: pickle.dumps({'a': [1, -70000, 2**70, 1.5, 'héllo', b'ab', (None, True)]}, protocol=2)
		scope.SetVariable("result", unpickle(new byte[] { 128, 2, 125, 113, 0, 88, 1, 0, 0, 0, 97, 113, 1, 93, 113, 2, 40, 75, 1, 74, 144, 238, 254, 255, 138, 9, 0, 0, 0, 0, 0, 0, 0, 0, 64, 71, 63, 248, 0, 0, 0, 0, 0, 0, 88, 6, 0, 0, 0, 104, 195, 169, 108, 108, 111, 113, 3, 99, 95, 99, 111, 100, 101, 99, 115, 10, 101, 110, 99, 111, 100, 101, 10, 113, 4, 88, 2, 0, 0, 0, 97, 98, 113, 5, 88, 6, 0, 0, 0, 108, 97, 116, 105, 110, 49, 113, 6, 134, 113, 7, 82, 113, 8, 78, 136, 134, 113, 9, 101, 115, 46 }));
		Assert.True(engine.Execute<bool>("result == {'a': [1, -70000, 2**70, 1.5, 'h\\xe9llo', b'ab', (None, True)]}", scope));

		// CPython 3: pickle.dumps(fractions.Fraction(3, 4), protocol=2)
		dynamic frac = unpickle(new byte[] { 128, 2, 99, 102, 114, 97, 99, 116, 105, 111, 110, 115, 10, 70, 114, 97, 99, 116, 105, 111, 110, 10, 113, 0, 75, 3, 75, 4, 134, 113, 1, 82, 113, 2, 46 });
		Assert.True(isFraction(frac));
		Assert.Equal("3/4", $"{frac.numerator}/{frac.denominator}");
		Assert.True(frac == fraction("6/8"));
		scope.SetVariable("f", fraction(-6L, 8L));
		Assert.Equal("-3/4 1/4 3/2 -3", engine.Execute<string>("'%s %s %s %s' % (f, f + 1, f / Fraction(-1, 2), f * 4)", scope));

		// anything it cannot rebuild (here an os.system global) is refused
		Assert.ThrowsAny<Exception>(() => unpickle(new byte[] { 128, 2, 99, 111, 115, 10, 115, 121, 115, 116, 101, 109, 10, 46 }));
	}
}
