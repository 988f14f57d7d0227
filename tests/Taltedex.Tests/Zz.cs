class X { void F() { int y = "s"; } }
