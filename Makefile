# Builds every part and runs the tests under Mono; see README.md.

SHIM = stubs/bin/libptyshim.so

build: $(SHIM)
	dotnet build ZalriVia.slnx

# Lets Mono's SerialPort open the stand-in's pseudo-terminal (stubs/pty/ptyshim.c).
$(SHIM): stubs/pty/ptyshim.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -o $@ $< -ldl

check: build
	LD_PRELOAD=$(CURDIR)/$(SHIM) MONO_IOMAP=all xvfb-run -a dotnet test ZalriVia.slnx --no-build

.PHONY: build check
