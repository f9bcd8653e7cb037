# Stand-in for the app package's main.py, the transcription program that is not part of this
# project: shows what the launcher handed it and whether the speakers package can be imported.
import os, sys

print("main.py", sys.argv[1:], "in", os.getcwd())
for name in sorted(os.environ):
    if name.startswith("AFTERWORD_"):
        print(name, "=", os.environ[name][:60])
try:
    import torch
    print("speakers package importable:", torch.__file__)
except ImportError as error:
    print("speakers package not importable:", error)
