all: sysaudio.exe stubs/libMmdevapi.so

sysaudio.exe: src/cs/*.cs
	mcs -out:$@ src/cs/*.cs

stubs/libMmdevapi.so: stubs/mmdevapi.c
	cc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

test: all
	bash tests/sysaudio.sh

.PHONY: all test
