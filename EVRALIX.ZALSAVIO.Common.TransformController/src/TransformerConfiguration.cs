/*
 * Keeps the list of TransformerConfig entries and finds the entry that belongs to a running
 * ITransformer by its runtime type name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;

namespace EVRALIX.ZALSAVIO.Common.TransformController {
    [Serializable]
    public class TransformerConfiguration : ObjectXmlSerializable< TransformerConfiguration > {
        private readonly List< TransformerConfig > _transformers = new List< TransformerConfig >();

        public TransformerConfiguration()
            : base( null ) { }

        /// <summary>
        /// The list is handed out directly, so callers add and remove entries through it.
        /// </summary>
        public List< TransformerConfig > Transformers {
            get { return _transformers; }
        }

        [SuppressMessage( "Microsoft.Design", "CA1043:UseIntegralOrStringArgumentForIndexers" )]
        public TransformerConfig this[ ITransformer trans ] {
            get {
                // FullName can be null for some runtime types, so that case throws rather than
                // reaching the search.
                string s = trans.GetType().FullName;
                if( s == null ) {
                    throw new DacssExceptionNullValue( "trans.GetType( ).FullName" );
                }
                // The first entry in list order whose TransformerType contains the full name,
                // ignoring case, wins. "Ns.Foo" matches both "ns.foo, Asm" and "Ns.FooBar". Null
                // is returned when no entry matches.
                return _transformers.Find( c => c.TransformerType != null && c.TransformerType.IndexOf( s, 0, StringComparison.OrdinalIgnoreCase ) >= 0 );
            }
        }
    }
}
