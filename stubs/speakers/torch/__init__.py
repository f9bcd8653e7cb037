# Stand-in for the speakers package: only the marker file that the launcher looks for.
