/*
 * Parses a fully parenthesized boolean expression string into a tree of BooleanExpression nodes
 * and evaluates that tree against the caller's notion of which literals are true.
 * MakeFromExpression splits the string into tokens, TransformToPolishNotation reorders them with a
 * stack into prefix order, and MakeFromTokens consumes that order recursively to build nodes
 * through the Create factories. Each Eval overload wraps its input in a LiteralEvaluator and hands
 * it to the core Eval, which walks the tree. ToString prints the tree back in prefix form.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;

namespace CalvoMex
{
    /// <summary>
    /// Represents a logical binary expression, and can evaluate it given an external dictionary of literals' true/false values.
    /// </summary>
    public class BooleanExpression
    {
        #region PROPERTIES/FIELDS
        /// <summary>
        /// LEAF nodes hold a literal, NOT reads only the left child, and AND and OR read both
        /// children.
        /// </summary>
        public enum BOP
        {
            LEAF,
            AND,
            OR,
            NOT,
        }
        BOP _op = BOP.LEAF;

        // Operands
        BooleanExpression _left = null;
        /// <summary>
        /// _right is set only for AND and OR nodes and _literal only for LEAF nodes; the unused
        /// ones stay null.
        /// </summary>
        BooleanExpression _right = null;
        string _literal = null;
        #endregion

        #region METHODS
        /// <summary>
        /// Callback that decides the truth of a single literal name; every Eval overload reduces to
        /// this form.
        /// </summary>
        public delegate bool LiteralEvaluator(string literal);
        public bool Eval(LiteralEvaluator literalEvaluator)
        {
            // Recursive walk. AND and OR use the C# short-circuit operators, so once the left
            // child decides the result, the right child is not evaluated and the evaluator is not
            // called for its literals.
            switch (_op)
            {
                case BOP.LEAF:
                    return literalEvaluator(_literal);
                case BOP.AND:
                    return _left.Eval(literalEvaluator) && _right.Eval(literalEvaluator);
                case BOP.OR:
                    return _left.Eval(literalEvaluator) || _right.Eval(literalEvaluator);
                case BOP.NOT:
                    return !_left.Eval(literalEvaluator);
            }

            return false; // This region should never be reached
        }
        /// <summary>
        /// Each literal takes its value from the dictionary; a missing one is false.
        /// </summary>
        public bool Eval(Dictionary<string, bool> trueLiteralsDict)
        {
            LiteralEvaluator literalEvaluator = (string literal) =>
            {
                // A key mapped to false is treated the same as a missing key.
                return trueLiteralsDict.TryGetValue(literal, out bool value) && value;
            };
            return Eval(literalEvaluator);
        }
        public bool Eval(HashSet<string> trueLiteralsHashSet)
        {
            LiteralEvaluator literalEvaluator = (string literal) =>
            {
                // Membership alone makes a literal true, matched with the set's comparer, which is
                // exact case-sensitive equality by default.
                return trueLiteralsHashSet.Contains(literal);
            };
            return Eval(literalEvaluator);
        }
        public bool Eval(List<string> trueLiterals)
        {
            // Duplicates in the list collapse into one set entry, which does not change the
            // result.
            HashSet<string> trueLiteralsHashSet = new HashSet<string>();
            foreach (var item in trueLiterals)
            {
                trueLiteralsHashSet.Add(item);
            }
            return Eval(trueLiteralsHashSet);
        }
        #endregion
        #region OVERRIDES
        public override string ToString()
        {
            // Prefix form follows the tree's child order; for example, the tree built from (x&!y)
            // prints AND(NOT(y) x).
            switch (_op)
            {
                case BOP.LEAF:
                    return _literal;
                case BOP.AND:
                    return "AND(" + _left.ToString() + " " + _right.ToString() + ")";
                case BOP.OR:
                    return "OR(" + _left.ToString() + " " + _right.ToString() + ")";
                case BOP.NOT:
                    return "NOT(" + _left.ToString() + ")";
            }

            return ""; // This region should never be reached;
        }
        #endregion
        #region COMPILING
        /// <summary>
        /// Tokenizes the whole string, reorders it into prefix order, then builds from the first
        /// prefix token. MoveNext is needed once first because a fresh enumerator sits before the
        /// first element.
        /// </summary>
        public static BooleanExpression MakeFromExpression(string expr)
        {
            List<Token> infixTokenList = new List<Token>();
            StringReader sr = new StringReader(expr);
            Token newToken = null;
            do
            {
                newToken = new Token(sr);
                // The EXPR_END token is stored too; the transform's switch has no case for it, so
                // it drops out there.
                infixTokenList.Add(newToken);
            } while (newToken.type != Token.TokenType.EXPR_END);

            var polishNotationTokensEnumerator = TransformToPolishNotation(infixTokenList).GetEnumerator();
            polishNotationTokensEnumerator.MoveNext();
            return MakeFromTokens(ref polishNotationTokensEnumerator);
        }

        private class Token
        {
            public enum TokenType
            {
                OPEN_PAREN,
                CLOSE_PAREN,
                NOT,
                OR,
                AND,
                LITERAL,
                EXPR_END
            };
            public TokenType type;
            public string value;
            /// <summary>
            /// Maps each single-character operator or parenthesis to its token type and to the text
            /// stored in value.
            /// </summary>
            static Dictionary<char, KeyValuePair<TokenType, string>> dict = new Dictionary<char, KeyValuePair<TokenType, string>>
            {
                {'(', new KeyValuePair<TokenType, string>(TokenType.OPEN_PAREN, "(") },
                {')', new KeyValuePair<TokenType, string>(TokenType.CLOSE_PAREN, ")") },
                {'!', new KeyValuePair<TokenType, string>(TokenType.NOT, "NOT") },
                {'&', new KeyValuePair<TokenType, string>(TokenType.AND, "AND") },
                {'|', new KeyValuePair<TokenType, string>(TokenType.OR, "OR") },
            };
            /// <summary>
            /// Consumes exactly one token from the reader per construction; at end of input it
            /// yields EXPR_END with an empty value.
            /// </summary>
            public Token(StringReader s)
            {
                // get next character
                int i = s.Read();

                // check for end-of-expression
                if (i == -1)
                {
                    type = TokenType.EXPR_END;
                    value = "";
                    return;
                }

                // single-character token?
                char c = (char)i;

                if (dict.ContainsKey(c))
                {
                    type = dict[c].Key;
                    value = dict[c].Value;
                    return;
                }

                // literal
                string nResult = "";
                // Any character not in dict starts a literal, and whitespace is not skipped, so "a
                // & b" yields the literals "a " and " b".
                nResult += c;

                // take character while we are still reading literal (or EOF)
                while (s.Peek() != -1 && !dict.ContainsKey((char)s.Peek()))
                {
                    // Reading stops just before the next operator or parenthesis, leaving it for
                    // the next Token.
                    nResult += (char)s.Read();
                }

                type = TokenType.LITERAL;
                value = nResult;
            }
        }

        /// <summary>
        /// Stack-based pass with no operator precedence: it builds a postfix queue and then
        /// reverses it into prefix order.
        /// </summary>
        static List<Token> TransformToPolishNotation(List<Token> infixTokenList)
        {
            Queue<Token> resultQueue = new Queue<Token>();
            Stack<Token> stack = new Stack<Token>();

            //  for each incoming token
            //      if it's a literal, add it to the output queue
            //      if it's an operator or a left parens, push it onto the stack
            //      for a right parens, pop off all operators until we reach a left parens; discard both parens
            //  once there are no more incoming tokens,
            //      add any remaining stack operators to the output queue
            //  the reversed output queue represents our polish notation expression

            for (int i = 0; i < infixTokenList.Count; ++i)
            {
                Token tok = infixTokenList[i];
                switch (tok.type)
                {
                    case Token.TokenType.LITERAL:
                        resultQueue.Enqueue(tok);
                        // A NOT directly before a literal applies to that literal alone.
                        if (stack.Count > 0 && stack.Peek().type == Token.TokenType.NOT)
                            resultQueue.Enqueue(stack.Pop());
                        continue;
                    case Token.TokenType.OPEN_PAREN:
                    case Token.TokenType.NOT:
                    case Token.TokenType.OR:
                    case Token.TokenType.AND:
                        stack.Push(tok); // Not bothering with priority, expressions have to be fully parenthesized
                        continue;
                    case Token.TokenType.CLOSE_PAREN:
                        // Moves the operators inside the group to the output. A ')' with no
                        // matching '(' empties the stack, and Peek then throws
                        // InvalidOperationException.
                        while (stack.Peek().type != Token.TokenType.OPEN_PAREN)
                        {
                            resultQueue.Enqueue(stack.Pop());
                        }
                        stack.Pop();
                        // A NOT just before '(' applies to the whole group just closed; for
                        // example, !(a|b) queues a, b, OR, NOT.
                        if (stack.Count > 0 && stack.Peek().type == Token.TokenType.NOT)
                            resultQueue.Enqueue(stack.Pop());
                        continue;
                }
            }

            // Add all operators on the stack to the result queue
            while (stack.Count > 0)
                resultQueue.Enqueue(stack.Pop());

            // Worked example: (a&!b) queues a, b, NOT, AND, which reversed is AND, NOT, b, a. The
            // builder therefore makes AND with left NOT(b) and right a, the reverse of the
            // operands' source order.
            var revResultQueue = new List<Token>(resultQueue);
            revResultQueue.Reverse();

            return revResultQueue;
        }

        /// <summary>
        /// The enumerator is a struct passed by ref, so advances made inside recursive calls are
        /// seen by the caller. This lets AND and OR read the left subtree and then continue at the
        /// right subtree's first token.
        /// </summary>
        static BooleanExpression MakeFromTokens(ref List<Token>.Enumerator polishNotationTokensEnumerator)
        {
            if (polishNotationTokensEnumerator.Current.type == Token.TokenType.LITERAL)
            {
                var currentExpr = BooleanExpression.CreateLeaf(polishNotationTokensEnumerator.Current.value);
                polishNotationTokensEnumerator.MoveNext();
                return currentExpr;
            }
            else if (polishNotationTokensEnumerator.Current.type == Token.TokenType.NOT)
            {
                polishNotationTokensEnumerator.MoveNext();
                return BooleanExpression.CreateNot(MakeFromTokens(ref polishNotationTokensEnumerator));
            }
            else if (polishNotationTokensEnumerator.Current.type == Token.TokenType.AND)
            {
                polishNotationTokensEnumerator.MoveNext();
                var left = MakeFromTokens(ref polishNotationTokensEnumerator);
                var right = MakeFromTokens(ref polishNotationTokensEnumerator);
                return BooleanExpression.CreateAnd(left, right);

            }
            else if (polishNotationTokensEnumerator.Current.type == Token.TokenType.OR)
            {
                polishNotationTokensEnumerator.MoveNext();
                var left = MakeFromTokens(ref polishNotationTokensEnumerator);
                var right = MakeFromTokens(ref polishNotationTokensEnumerator);
                return BooleanExpression.CreateOr(left, right);

            }
            // Reached for tokens that start no expression, such as parentheses, which the
            // transform does not output.
            return null;
        }

        /// <summary>
        /// Private, so nodes are made only through the Create factories below.
        /// </summary>
        private BooleanExpression(BOP op, BooleanExpression left, BooleanExpression right, string literal)
        {
            _op = op;
            _left = left;
            _right = right;
            _literal = literal;
        }

        public static BooleanExpression CreateLeaf(string leaf)
        {
            return new BooleanExpression(BooleanExpression.BOP.LEAF, null, null, leaf);
        }

        public static BooleanExpression CreateAnd(BooleanExpression left, BooleanExpression right)
        {
            return new BooleanExpression(BooleanExpression.BOP.AND, left, right, null);
        }

        public static BooleanExpression CreateOr(BooleanExpression left, BooleanExpression right)
        {
            return new BooleanExpression(BooleanExpression.BOP.OR, left, right, null);
        }

        public static BooleanExpression CreateNot(BooleanExpression expr)
        {
            // The operand is stored as the left child, which is the one Eval and ToString read for
            // NOT.
            return new BooleanExpression(BooleanExpression.BOP.NOT, expr, null, null);
        }
        #endregion
    }
}
