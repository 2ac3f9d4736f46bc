// Stand-in for BepInEx: see README.md.
