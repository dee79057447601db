// ReSharper disable RedundantUsingDirective

using System.CodeDom.Compiler;
using System.Windows;

namespace Infragistics.Documents.Parsing
{
    /// <summary>
    /// A language based on the TSql grammar.
    /// </summary>
    [GeneratedCode("Infragistics.Documents.Parsing.LanguageGenerator", "13.1.0.9000")]
    public sealed partial class TSqlLanguage : LanguageBase
    {
        private static Grammar _grammarInstance;
        private static TSqlLanguage _instance;
        
        /// <summary>
        /// Creates a TSqlLanguage instance based on the TSql Grammar.
        /// </summary>
        public TSqlLanguage() : base( GrammarInstance )
        {
        }

        /// <summary>
        /// Gets a singleton instance of the TSqlLanguage class.
        /// </summary>
        public static TSqlLanguage Instance
        {
            get
            {
                if ( null == _instance )
                {
                    lock ( _syncLock )
                    {
                        if ( null == _instance )
                        {
                            _instance = new TSqlLanguage();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Gets a singleton Grammar instance for the TSql language.
        /// </summary>
        private static Grammar GrammarInstance
        {
            get
            {
                if ( null == _grammarInstance )
                {
                    lock ( _syncLock )
                    {
                        if ( null == _grammarInstance )
                        {
							Grammar grammar = new Grammar( );
							InitializeGrammarProperties( grammar );

							CreateLexerStates( grammar );
							CreateNonTerminalSymbols( grammar );
							CreateProductions( grammar );
							CreateSyntaxRules( grammar );

							// set the start symbol
							grammar.StartSymbol = grammar.NonTerminalSymbols["TSqlScript"];
							_grammarInstance = grammar;
                        }
                    }
                }
                return _grammarInstance;
            }
        }
    }
}
