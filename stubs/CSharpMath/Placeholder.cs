// Replacement for CSharpMath (not served): filled by the Typeset work.
