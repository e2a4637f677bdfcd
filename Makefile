# Builds every part and runs the tests under Mono; see README.md.

build:
	dotnet build ZalriVia.slnx

check: build
	MONO_IOMAP=all xvfb-run -a dotnet test ZalriVia.slnx --no-build

.PHONY: build check
