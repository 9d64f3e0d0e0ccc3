# Run by IronPythonManager.Initialize in every device's script scope, before the device's own __init__.py.
# The Python standard library is not shipped with the app, so this file only uses builtin modules.
# It defines Fraction, _ipy_IS_FRACTION (Fraction instance test) and _unpickle (reads the protocol 2
# pickles that TPPy3Host sends back from Py3Manager.Eval).
import math
import _struct


class Fraction(object):
    """Rational number numerator/denominator, kept reduced with the sign on the numerator."""

    def __init__(self, numerator=0, denominator=None):
        if denominator is None:
            if isinstance(numerator, Fraction):
                numerator, denominator = numerator.numerator, numerator.denominator
            elif isinstance(numerator, str):
                numerator, _, denominator = numerator.strip().partition('/')
                denominator = denominator or 1
            else:
                denominator = 1
        numerator, denominator = int(numerator), int(denominator)
        if denominator == 0:
            raise ZeroDivisionError('Fraction(%s, 0)' % numerator)
        g = math.gcd(numerator, denominator)
        if denominator < 0:
            g = -g
        self.numerator, self.denominator = numerator // g, denominator // g

    def __repr__(self):
        return 'Fraction(%s, %s)' % (self.numerator, self.denominator)

    def __str__(self):
        if self.denominator == 1:
            return str(self.numerator)
        return '%s/%s' % (self.numerator, self.denominator)

    def __float__(self):
        return self.numerator / self.denominator

    def __int__(self):
        if self.numerator < 0:
            return -(-self.numerator // self.denominator)
        return self.numerator // self.denominator

    def __floor__(self):
        return self.numerator // self.denominator

    def __ceil__(self):
        return -(-self.numerator // self.denominator)

    def __bool__(self):
        return self.numerator != 0

    def __neg__(self):
        return Fraction(-self.numerator, self.denominator)

    def __pos__(self):
        return self

    def __abs__(self):
        return Fraction(abs(self.numerator), self.denominator)

    def __hash__(self):
        if self.denominator == 1:
            return hash(self.numerator)
        return hash(float(self))

    def _cmp(self, other, op):
        if isinstance(other, float):
            return op(float(self), other)
        if _is_rational(other):
            other = Fraction(other)
            return op(self.numerator * other.denominator, other.numerator * self.denominator)
        return NotImplemented

    def __eq__(self, other): return self._cmp(other, lambda a, b: a == b)
    def __ne__(self, other): return self._cmp(other, lambda a, b: a != b)
    def __lt__(self, other): return self._cmp(other, lambda a, b: a < b)
    def __le__(self, other): return self._cmp(other, lambda a, b: a <= b)
    def __gt__(self, other): return self._cmp(other, lambda a, b: a > b)
    def __ge__(self, other): return self._cmp(other, lambda a, b: a >= b)


def _is_rational(obj):
    # a Fraction, or any integer: Python int and bool, and .NET Int64, UInt64... from the app's variables
    return isinstance(obj, Fraction) or hasattr(obj, '__index__')


def _fraction_op(fop, floatop):
    # fop works on two Fractions; an integer operand becomes a Fraction, a float operand makes the result a float
    def forward(a, b):
        if _is_rational(b):
            return fop(a, Fraction(b))
        if isinstance(b, float):
            return floatop(float(a), b)
        return NotImplemented

    def reverse(b, a):
        if _is_rational(a):
            return fop(Fraction(a), b)
        if isinstance(a, float):
            return floatop(a, float(b))
        return NotImplemented
    return forward, reverse


Fraction.__add__, Fraction.__radd__ = _fraction_op(
    lambda a, b: Fraction(a.numerator * b.denominator + b.numerator * a.denominator, a.denominator * b.denominator),
    lambda a, b: a + b)
Fraction.__sub__, Fraction.__rsub__ = _fraction_op(
    lambda a, b: Fraction(a.numerator * b.denominator - b.numerator * a.denominator, a.denominator * b.denominator),
    lambda a, b: a - b)
Fraction.__mul__, Fraction.__rmul__ = _fraction_op(
    lambda a, b: Fraction(a.numerator * b.numerator, a.denominator * b.denominator),
    lambda a, b: a * b)
Fraction.__truediv__, Fraction.__rtruediv__ = _fraction_op(
    lambda a, b: Fraction(a.numerator * b.denominator, a.denominator * b.numerator),
    lambda a, b: a / b)
Fraction.__floordiv__, Fraction.__rfloordiv__ = _fraction_op(
    lambda a, b: (a.numerator * b.denominator) // (a.denominator * b.numerator),
    lambda a, b: a // b)
Fraction.__mod__, Fraction.__rmod__ = _fraction_op(
    lambda a, b: Fraction((a.numerator * b.denominator) % (b.numerator * a.denominator), a.denominator * b.denominator),
    lambda a, b: a % b)


def _ipy_IS_FRACTION(obj):
    return isinstance(obj, Fraction)


# (module, name) of a pickle GLOBAL -> callable used by REDUCE. Protocol 2 writes Python 3's builtins as __builtin__.
_UNPICKLE_GLOBALS = {
    ('fractions', 'Fraction'): Fraction,
    ('_codecs', 'encode'): lambda text, encoding: text.encode(encoding),
    ('codecs', 'encode'): lambda text, encoding: text.encode(encoding),
    ('__builtin__', 'bytes'): bytes,
    ('__builtin__', 'bytearray'): bytearray,
    ('__builtin__', 'set'): set,
    ('__builtin__', 'frozenset'): frozenset,
}

# opcode -> (size of its length field, type) for length-prefixed str and bytes
_UNPICKLE_SIZED = {0x58: (4, 'str'), 0x8c: (1, 'str'), 0x8d: (8, 'str'), 0x42: (4, 'bytes'), 0x43: (1, 'bytes'), 0x8e: (8, 'bytes')}


def _unpickle(data):
    """Rebuilds the object of a pickle (protocols 2-4) of None, bool, int, float, str, bytes, tuple, list, dict, set, Fraction."""
    data = bytes(data)
    stack, marks, memo, pos = [], [], {}, 0

    def read(n):
        nonlocal pos
        pos += n
        return data[pos - n:pos]

    def uint(n):
        return int.from_bytes(read(n), 'little')

    def pop_mark():
        start = marks.pop()
        items = stack[start:]
        del stack[start:]
        return items

    while True:
        op = read(1)[0]
        if op == 0x80:                      # PROTO
            read(1)
        elif op == 0x95:                    # FRAME
            read(8)
        elif op == 0x2e:                    # STOP
            return stack.pop()
        elif op == 0x4e:                    # NONE
            stack.append(None)
        elif op in (0x88, 0x89):            # NEWTRUE, NEWFALSE
            stack.append(op == 0x88)
        elif op == 0x4b:                    # BININT1
            stack.append(uint(1))
        elif op == 0x4d:                    # BININT2
            stack.append(uint(2))
        elif op == 0x4a:                    # BININT
            stack.append(int.from_bytes(read(4), 'little', signed=True))
        elif op in (0x8a, 0x8b):            # LONG1, LONG4
            stack.append(int.from_bytes(read(uint(1 if op == 0x8a else 4)), 'little', signed=True))
        elif op == 0x47:                    # BINFLOAT
            stack.append(_struct.unpack('>d', read(8))[0])
        elif op in _UNPICKLE_SIZED:         # BINUNICODE, SHORT_BINUNICODE, BINUNICODE8, BINBYTES, SHORT_BINBYTES, BINBYTES8
            size, kind = _UNPICKLE_SIZED[op]
            raw = read(uint(size))
            stack.append(raw.decode('utf-8', 'surrogatepass') if kind == 'str' else raw)
        elif op == 0x28:                    # MARK
            marks.append(len(stack))
        elif op == 0x29:                    # EMPTY_TUPLE
            stack.append(())
        elif op in (0x85, 0x86, 0x87):      # TUPLE1, TUPLE2, TUPLE3
            n = op - 0x84
            items = tuple(stack[-n:])
            del stack[-n:]
            stack.append(items)
        elif op == 0x74:                    # TUPLE
            stack.append(tuple(pop_mark()))
        elif op == 0x5d:                    # EMPTY_LIST
            stack.append([])
        elif op == 0x61:                    # APPEND
            item = stack.pop()
            stack[-1].append(item)
        elif op == 0x65:                    # APPENDS
            items = pop_mark()
            stack[-1].extend(items)
        elif op == 0x7d:                    # EMPTY_DICT
            stack.append({})
        elif op == 0x73:                    # SETITEM
            value = stack.pop()
            key = stack.pop()
            stack[-1][key] = value
        elif op == 0x75:                    # SETITEMS
            items = pop_mark()
            for i in range(0, len(items), 2):
                stack[-1][items[i]] = items[i + 1]
        elif op in (0x71, 0x72):            # BINPUT, LONG_BINPUT
            memo[uint(1 if op == 0x71 else 4)] = stack[-1]
        elif op == 0x94:                    # MEMOIZE
            memo[len(memo)] = stack[-1]
        elif op in (0x68, 0x6a):            # BINGET, LONG_BINGET
            stack.append(memo[uint(1 if op == 0x68 else 4)])
        elif op == 0x63:                    # GLOBAL
            end = data.index(b'\n', data.index(b'\n', pos) + 1)
            module, name = read(end + 1 - pos).decode('ascii').split()
            if (module, name) not in _UNPICKLE_GLOBALS:
                raise ValueError('_unpickle: cannot rebuild %s.%s objects' % (module, name))
            stack.append(_UNPICKLE_GLOBALS[(module, name)])
        elif op == 0x52:                    # REDUCE
            args = stack.pop()
            stack[-1] = stack[-1](*args)
        else:
            raise ValueError('_unpickle: unsupported pickle opcode %r at byte %d' % (bytes([op]), pos - 1))
