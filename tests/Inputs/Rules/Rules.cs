// Input assembly for AlreTro's rule tests: nothing here is rooted except what a test's link.xml names.
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rules.Xml
{
    public class Preserved
    {
        public int Field;

        public void Method()
        {
        }
    }

    /// <summary>
    /// Same name differing only in parameter type, so a rule can match one overload or both.
    /// </summary>
    public class Overloads
    {
        public void Over(int i)
        {
        }

        public void Over(string s)
        {
        }
    }

    /// <summary>
    /// WildA and WildB share a prefix that Tame lacks.
    /// </summary>
    public class WildA
    {
    }

    public class WildB
    {
    }

    public class Tame
    {
    }

    public class Outer
    {
        public void Method()
        {
        }

        /// <summary>
        /// The sweep report writes this type as Rules.Xml.Outer/Inner.
        /// </summary>
        public class Inner
        {
            public void Method()
            {
            }
        }
    }
}

namespace Rules.Mark
{
    public interface IUsed
    {
        void Do();
    }

    public interface IUnused
    {
    }

    public interface IRequired
    {
    }

    public class Impl : IUsed, IUnused
    {
        public void Do()
        {
        }
    }

    public abstract class Base
    {
        public abstract void Virtual();
    }

    public class Made : Base
    {
        public override void Virtual()
        {
        }
    }

    /// <summary>
    /// Entry.Overrides calls only the static Static on this type and never constructs it, so it is
    /// listed in NeverInstantiated.log while Made is not.
    /// </summary>
    public class NeverMade : Base
    {
        public override void Virtual()
        {
        }

        public static void Static()
        {
            Heavy.Compute();
        }

        public static void Unused()
        {
        }
    }

    // Used only by NeverMade.Static's own body.
    public static class Heavy
    {
        public static string Compute()
        {
            return new string('x', 3);
        }
    }

    [RequireAttributeUsages]
    public class KeepUsagesAttribute : Attribute
    {
    }

    public class PlainAttribute : Attribute
    {
    }

    /// <summary>
    /// Entry.Controls constructs this type; Required keeps its attribute, and Dropped, which has
    /// none, is listed as a removed method.
    /// </summary>
    [RequiredInterface(typeof(IRequired)), KeepUsages, Plain]
    public class Controlled : IRequired
    {
        [RequiredMember]
        public void Required()
        {
        }

        public void Dropped()
        {
        }
    }

    /// <summary>
    /// Covers a public field, a [SerializeField] private field, a plain private field and a static
    /// field; Script repeats the first three on a MonoBehaviour.
    /// </summary>
    public class Serialized
    {
        public int Public;
        [SerializeField] int _tagged;
        int _plain;
        public static int Static;
    }

    public class Script : MonoBehaviour
    {
        public int Public;
        [SerializeField] int _tagged;
        int _plain;

        /// <summary>
        /// A Unity message method that no code here calls; Empty is an ordinary private method that
        /// is also never called.
        /// </summary>
        void Update()
        {
            Console.WriteLine();
        }

        void Empty()
        {
        }
    }

    public static class Entry
    {
        public static void Interfaces()
        {
            IUsed used = new Impl();
            used.Do();
        }

        public static void Overrides()
        {
            Base made = new Made();
            made.Virtual();
            NeverMade.Static();
        }

        public static void Controls()
        {
            new Controlled();
        }
    }
}

namespace Rules.Modify
{
    public class Bodies
    {
        internal int _value;

        public int Value => _value;

        static int Five() => 5;

        /// <summary>
        /// four holds a constant, so four &gt; 3 is always true, which ConstantCompareReduction
        /// folds into returning 1.
        /// </summary>
        public static bool Compare()
        {
            int four = 4;
            return four > 3;
        }

        /// <summary>
        /// Unrewritten, this is "call ret"; inlining Five's constant turns it into "ldc.i4.5 ret".
        /// </summary>
        public static int Inline() => Five();

        public static int Branch(int value)
        {
            if (value > 3)
                return 1;
            return 2;
        }

        public static int Getter(Bodies bodies) => bodies.Value;

        public static int Element(Bodies[] all) => all[0].Value;

        // Counter's initializer runs here only when `first` is true, or at the call
        public static int Guarded(bool first)
        {
            if (first)
                Counter.Count++;
            // On the false path, this call is what first runs Counter's static constructor, so
            // inlining it would skip the initializer.
            return Counter.Five();
        }

        /// <summary>
        /// sizeof(IntPtr) needs an unsafe context, and its value depends on the architecture, e.g.
        /// 4 on x86.
        /// </summary>
        public static unsafe int PointerSize() => sizeof(IntPtr);

        static void Nothing()
        {
        }

        public static void EmptyFinally()
        {
            try
            {
                Console.WriteLine();
            }
            finally
            {
                // The handler's first instruction, which the EmptyFinally test replaces with a
                // nop.
                Nothing();
            }
        }
    }

    // A static constructor leaves the type without beforefieldinit: calling Five runs it.
    public static class Counter
    {
        public static int Count;

        static Counter()
        {
            // TickCount is read at run time, so Count's initial value is not a constant.
            Count = Environment.TickCount;
        }

        public static int Five() => 5;
    }
}

namespace Rules.Optimize
{
    /// <summary>
    /// Unlike Counter, Lazy has a field initializer but no explicit static constructor, so the C#
    /// compiler marks it beforefieldinit.
    /// </summary>
    public static class Lazy
    {
        static readonly int Seed = Environment.TickCount;
        /// <summary>
        /// No code here reads Seed or Unused or calls Twice.
        /// </summary>
        public static int Unused;

        public static int Twice(int value) => value * 2;
    }
}
